using System.Reflection;
using BepInEx.Logging;
using GameHost;
using ProjectM;
using ProjectM.Sequencer;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace WolfDashMechanic.Tests;

// The host's view of the Cristina and Belmont arenas: the spawned boss, players placed inside, the
// markers the server publishes, and the floor index of the Uriel stand-in as the program reflects it.
static class Arena
{
    public static readonly float3 BelmontHome = new(-1117.5f, 20, -467.5f), CristinaHome = new(-1575, 4, -690);

    // The living (non-prefab) unit of that prefab, once Uriel has spawned it.
    public static Entity Unit(this Loaded host, int prefab)
    {
        var manager = host.Server.EntityManager;
        using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<Health>());
        return query.ToEntityArray(Allocator.Temp).FirstOrDefault(e => manager.GetComponentData<PrefabGUID>(e).GuidHash == prefab);
    }

    public static Entity Boss(this Loaded host, int prefab, string registered)
    {
        Assert.True(host.RunUntil(() => host.Logged(registered)), registered);
        return host.Unit(prefab);
    }

    public static void SetHealth(this EntityManager manager, Entity unit, float fraction)
    {
        var health = manager.GetComponentData<Health>(unit);
        health.Value = fraction * health.MaxHealth.Value;
        manager.SetComponentData(unit, health);
    }

    public static float Health(this EntityManager manager, Entity unit) => manager.GetComponentData<Health>(unit).Value;
    public static int Life(this Player player) => (int)MathF.Round(player.World.EntityManager.Health(player.Character));

    // Live sequence markers whose LifeTime carries this kind.
    public static List<Entity> Markers(this EntityManager manager, float kind)
    {
        using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<SpawnSequenceForEntity>(), ComponentType.ReadOnly<LifeTime>());
        return query.ToEntityArray(Allocator.Temp).Where(e => Math.Abs(manager.GetComponentData<LifeTime>(e).Duration - kind) < .005f).ToList();
    }

    public static List<StatChangeEvent> Hits(this EntityManager manager, Entity target)
    {
        using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<StatChangeEvent>());
        return query.ToComponentDataArray<StatChangeEvent>(Allocator.Temp).Where(e => e.Entity == target).ToList();
    }

    public static List<string> ChatTo(this Loaded host, string name) =>
        host.Server.Chat.Where(line => line.StartsWith($"System {name}:")).ToList();

    // The host puts the players back on their feet at full health (a respawn where they stood).
    public static void Revive(this EntityManager manager, params Player[] players)
    {
        foreach (var player in players)
        {
            var health = manager.GetComponentData<Health>(player.Character);
            health.Value = health.MaxHealth.Value;
            health.IsDead = false;
            manager.SetComponentData(player.Character, health);
        }
    }

    public static float3 At(this EntityManager manager, Entity entity) => manager.GetComponentData<Translation>(entity).Value;

    // The Uriel floor index members the program reflects (DungeonWolfScope), the castle heart and the room at a point.
    public static (MethodInfo All, PropertyInfo Room, PropertyInfo Position, Entity Heart, Entity RoomAt) Floors(int territory, float3 at)
    {
        var index = typeof(Uriel.Core).Assembly.GetType("Uriel.Services.CastleFloorIndex");
        var floor = index.GetNestedType("Floor", BindingFlags.NonPublic);
        var heart = Uriel.Core.ObjectSpawn.GetHeartForTerritory(territory);
        var args = new object[] { heart, at, null };
        Assert.True((bool)index.GetMethod("TryFloorAt").Invoke(null, args));
        return (index.GetMethod("All"), floor.GetProperty("Room"), floor.GetProperty("Position"), heart, (Entity)floor.GetProperty("Room").GetValue(args[2]));
    }

    public static BelmontEncounter Belmont(ManualLogSource log)
    {
        var f = Floors(107, BelmontHome);
        return new BelmontEncounter(log, f.Heart, f.RoomAt, f.All, f.Room, f.Position, BelmontHome);
    }

    public static CristinaEncounter Cristina(ManualLogSource log, Entity room = default)
    {
        var f = Floors(86, CristinaHome);
        return new CristinaEncounter(log, f.Heart, room == default ? f.RoomAt : room, f.All, f.Room, f.Position, CristinaHome);
    }
}

// The sweep's part in a direct test: the encounter's Update with chosen times, every 50 ms; `each` is the host's part
// before every call (the Belmont tests revive the players there).
sealed class Driver(ManualLogSource log, Func<double, bool> update, Action each = null)
{
    public ManualLogSource Log { get; } = log;
    public double Now;
    public bool Logged(string text) => Log.Lines.Any(line => line.Contains(text));
    public bool Update() => update(Now);

    public void For(double seconds)
    {
        for (double end = Now + seconds; Now < end; Now += .05) update(Now);
    }

    // Runs until a new log line shows the text.
    public void Until(string text, double seconds)
    {
        int count = Log.Lines.Count(line => line.Contains(text));
        for (double end = Now + seconds; Now < end;)
        {
            each?.Invoke();
            update(Now);
            Now += .05;
            if (Log.Lines.Count(line => line.Contains(text)) > count) return;
        }
        Assert.Fail("not logged: " + text);
    }
}
