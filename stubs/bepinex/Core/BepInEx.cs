/*
 * Stand-in for BepInEx.Core's shim (not BepInEx): the plugin attributes a plugin carries (read by
 * ForeignMods from its metadata) and PluginInfo, with which ForeignMods registers each plugin
 * instance and its file before the plugin's Load runs.
 */
using System;
using System.Collections.Generic;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public readonly string DependencyGUID;

        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public readonly string IncompatibilityGUID;

        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public readonly string ProcessName;

        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public sealed class PluginInfo
    {
        public static readonly List<PluginInfo> Loaded = new List<PluginInfo>();

        public object Instance { get; private set; }
        public string Location { get; private set; }

        public static void Register(object plugin, string location)
        {
            lock (Loaded) Loaded.Add(new PluginInfo { Instance = plugin, Location = location });
        }
    }
}
