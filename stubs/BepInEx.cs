/*
 * Stand-in for the BepInEx 5 plugin loader, which is not served: plugin and dependency attributes,
 * a chainloader that loads the plugin types it is handed in dependency order onto GameObjects and
 * records them in PluginInfos, an in-memory configuration file whose ranged entries clamp what is
 * set, and log sources that write lines to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public System.Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags
                                        = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile();
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Loads the given plugin types as the game starts: each after the dependencies it names that
        /// are present, and none whose hard dependency is absent. Each is created on a GameObject of
        /// its own, so its Awake runs, and recorded under its GUID.
        /// </summary>
        public static void Load(params Type[] plugins)
        {
            var byGuid = plugins.ToDictionary(type => type.GetCustomAttribute<BepInPlugin>().GUID);
            var visited = new HashSet<string>();

            bool Visit(string guid)
            {
                if (PluginInfos.ContainsKey(guid)) return true;
                if (!byGuid.TryGetValue(guid, out var type) || !visited.Add(guid)) return false;
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    if (!Visit(dependency.DependencyGUID) &&
                        (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    {
                        new ManualLogSource("BepInEx").LogWarning(
                            $"Could not load [{guid}] because it has a missing dependency: {dependency.DependencyGUID}");
                        return false;
                    }
                }
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[guid] = info;
                info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(type);
                return true;
            }

            foreach (var guid in byGuid.Keys) Visit(guid);
        }

        /// <summary>
        /// Destroys every loaded plugin, as quitting the game does, so each OnDestroy runs.
        /// </summary>
        public static void Unload()
        {
            foreach (var info in PluginInfos.Values.Reverse()) UnityEngine.Object.Destroy(info.Instance.gameObject);
            PluginInfos.Clear();
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null,
                                          params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public T Value
        {
            get => value;
            set => this.value = Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
        }
    }

    /// <summary>
    /// Settings kept in memory for the running game, by section and key.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> existing)) return existing;
            var entry = new ConfigEntry<T> { Description = configDescription };
            entry.Value = defaultValue;
            entries[(section, key)] = entry;
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue((section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName,10}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName,10}] {data}");
    }
}
