// Stand-in for the mod loader's plug-in attributes and IL2CPP BasePlugin (not the real BepInEx).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract partial class BasePlugin
    {
        // Log is named after the plug-in; Config is <Paths.ConfigPath>/<guid>.cfg (read now, written on Save).
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // Made directly here, so the source is not added to the loader's log sources, unlike
            // the real BasePlugin, which creates it through Logger.CreateLogSource.
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().FullName) + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;
    }
}
