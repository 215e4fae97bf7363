// Stand-in for the mod loader's IL2CPP chainloader, the host's part: finds [BepInPlugin] types, orders them by dependencies, loads and unloads them (not the real BepInEx).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public partial class Chainloader
{
    // Sets Paths.ConfigPath: each plug-in's Config is <configFolder>/<guid>.cfg.
    public Chainloader(string configFolder) => Paths.ConfigPath = configFolder;

    public ManualLogSource Log { get; } = new("BepInEx");
    // Loaded plug-ins in load order (a plug-in whose constructor or Load threw is not here).
    public List<BasePlugin> Plugins { get; } = new();

    public List<BasePlugin> Load(params Assembly[] assemblies) => LoadTypes(assemblies.SelectMany(a => a.GetTypes()).ToArray());

    // Dependencies load first; a missing or failed hard dependency keeps the plug-in out.
    public List<BasePlugin> LoadTypes(params Type[] types)
    {
        var candidates = new Dictionary<string, Type>();
        foreach (var type in types.Where(t => !t.IsAbstract && typeof(BasePlugin).IsAssignableFrom(t)))
        {
            var info = type.GetCustomAttribute<BepInPlugin>();
            if (info == null) continue;
            if (Loaded(info.GUID) || !candidates.TryAdd(info.GUID, type))
                Log.LogError($"Skipping [{info.Name}]: a plug-in with GUID {info.GUID} is already present");
        }
        var done = new Dictionary<string, bool?>();
        var loaded = new List<BasePlugin>();
        bool Visit(string guid)
        {
            if (Loaded(guid)) return true;
            if (!candidates.TryGetValue(guid, out var type)) return false;
            if (done.TryGetValue(guid, out var state))
            {
                if (state == null) Log.LogError($"Dependency cycle through {guid}");
                return state == true;
            }
            done[guid] = null;
            var info = type.GetCustomAttribute<BepInPlugin>();
            bool ok = true;
            // Only each dependency's GUID is checked here. Its minimum version and any
            // BepInProcess or BepInIncompatibility attributes are ignored in this stub, unlike
            // BepInEx, which leaves a plug-in out when these do not match.
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                if (!Visit(dependency.DependencyGUID) && dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                {
                    Log.LogError($"Could not load [{info.Name} {info.Version}]: hard dependency {dependency.DependencyGUID} is missing or failed");
                    ok = false;
                }
            if (ok) ok = Create(type, info, loaded);
            done[guid] = ok;
            return ok;
        }
        foreach (var guid in candidates.Keys.ToList()) Visit(guid);
        return loaded;
    }

    bool Loaded(string guid) => Plugins.Any(p => p.GetType().GetCustomAttribute<BepInPlugin>()?.GUID == guid);

    bool Create(Type type, BepInPlugin info, List<BasePlugin> loaded)
    {
        Log.LogInfo($"Loading [{info.Name} {info.Version}]");
        try
        {
            var plugin = (BasePlugin)Activator.CreateInstance(type, true);
            plugin.Load();
            Plugins.Add(plugin);
            loaded.Add(plugin);
            return true;
        }
        catch (Exception e)
        {
            Log.LogError($"Error loading [{info.Name} {info.Version}]: {(e as TargetInvocationException)?.InnerException ?? e}");
            return false;
        }
    }

    // Calls Unload() on every loaded plug-in, last loaded first.
    public void UnloadAll()
    {
        for (int i = Plugins.Count - 1; i >= 0; i--)
        {
            var plugin = Plugins[i];
            try
            {
                if (!plugin.Unload()) Log.LogWarning($"{plugin.Log.SourceName} does not support unloading");
            }
            catch (Exception e) { Log.LogError($"Error unloading {plugin.Log.SourceName}: {e}"); }
        }
        Plugins.Clear();
    }
}
