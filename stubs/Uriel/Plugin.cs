// Stand-in for the companion plug-in Uriel's entry point and Core: loads the layout file, ticks the services each server frame (not the real Uriel).
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Unity.Entities;
using Uriel.Services;

namespace Uriel
{
    [BepInPlugin("kdpen.Uriel", "Uriel", "1.0.0")]
    public partial class Plugin : BasePlugin
    {
        public override void Load() => Core.Load(Log);

        public override bool Unload()
        {
            Core.Unload();
            return true;
        }
    }

    public static partial class Core
    {
        // The layout data file; by default layout.json beside this assembly. The host may point it elsewhere before Load.
        public static string LayoutPath { get; set; } = Path.Combine(Path.GetDirectoryName(typeof(Core).Assembly.Location) ?? "", "layout.json");
        public static World Server => World.All.FirstOrDefault(world => world.IsCreated && world.Name == "Server");
        public static CastleEventService Events { get; private set; }
        public static ObjectSpawnService ObjectSpawn { get; private set; }
        public static bool IsReady => Events != null && Server != null;
        internal static ManualLogSource Log { get; private set; }
        static World attached;

        internal static void Load(ManualLogSource log)
        {
            Log = log;
            UnitSpawnService.Reset();
            CastleFloorIndex.Reset();
            Events = new CastleEventService(EventFile.Read(LayoutPath));
            ObjectSpawn = new ObjectSpawnService();
            if (Server is { } world) Attach(world);
            log.LogInfo($"Uriel: {Events.PlotCount} dungeon plots loaded from {Path.GetFileName(LayoutPath)}.");
        }

        internal static void Unload()
        {
            if (attached != null) attached.FrameStarted -= OnFrame;
            attached = null;
            Events = null;
            ObjectSpawn = null;
        }

        // Ticks the services at the start of each frame of that world (Load attaches the server world that exists then).
        public static void Attach(World world)
        {
            if (attached != null) attached.FrameStarted -= OnFrame;
            attached = world;
            world.FrameStarted += OnFrame;
        }

        static void OnFrame(World world)
        {
            if (world == Server) Tick();
        }

        // One service pass: queued spawns, deaths, containment, then the run monitor.
        public static void Tick()
        {
            if (Events == null || Server is not { } world) return;
            UnitSpawnService.SpawnQueued();
            var deaths = UnitSpawnService.CollectDeaths(world);
            try { UnitSpawnService.HandleDeaths(deaths); }
            finally { deaths.Dispose(); }
            UnitSpawnService.Leash(world);
            Events.Monitor();
        }
    }
}
