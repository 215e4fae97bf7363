using GameHost;
using ProjectM;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace WolfDashMechanic.Tests;

// The host's part for the wolf, dome and start tests: units Uriel spawned, the wolf's dash cast and the dash its
// ability spawns (the game's ability scripts aren't modelled), and dome markers as the network hands them to a client.
static class WolfHost
{
    public const int WolfPrefab = -1905691330;

    // The alpha wolf once the plug-in registered it, at the given share of its maximum health.
    public static Entity Wolf(Loaded host, float health = 1f)
    {
        Assert.True(host.RunUntil(() => host.Logged("CHEFE_DUNGEON_REGISTRADO grupo=ev11:loboalfa")));
        host.Run(0.1);
        var wolf = host.Unit(WolfPrefab);
        var manager = host.Server.EntityManager;
        var state = manager.GetComponentData<Health>(wolf);
        state.Value = state.MaxHealth.Value * health;
        manager.SetComponentData(wolf, state);
        return wolf;
    }

    // The wolf casts its single dash (the game's forced cast); returns the ability being cast.
    public static Entity CastDash(Loaded host, Entity wolf)
    {
        var manager = host.Server.EntityManager;
        var bar = manager.GetComponentData<AbilityBar_Shared>(wolf);
        bar.ForceCastGroup = GameData.Guid("AB_Wolf_Dash_Single_Group");
        manager.SetComponentData(wolf, bar);
        host.Frame();
        return manager.GetComponentData<AbilityBar_Shared>(wolf).CastAbility.GetEntityOnServer();
    }

    // The dash the cast spawns, as the ability script stages it for Spawn_DashSystem.
    public static Entity SpawnDash(Loaded host, Entity wolf, Entity ability)
    {
        var manager = host.Server.EntityManager;
        var dash = manager.Instantiate(PrefabCollectionSystem.GetPrefabLookupMap(host.Server.World).GuidToEntityMap[new PrefabGUID(81963686)]);
        manager.SetComponentData(dash, new EntityOwner { Owner = wolf });
        manager.SetComponentData(dash, new EntityCreator { Creator = new NetworkedEntity(true, ability) });
        manager.SetComponentData(dash, manager.GetComponentData<Translation>(wolf));
        manager.AddComponent<SpawnTag>(dash);
        return dash;
    }

    public static void Hit(EntityManager manager, Entity target, float damage, Entity source) =>
        StatChangeEvent.CreateStatChangeEvent(manager, StatType.Health, target, -damage, 0, StatChangeReason.Damage, source);

    public static double Clock(World world)
    {
        using var query = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ServerTime>());
        Assert.True(query.TryGetSingleton(out ServerTime time));
        return time.TimeOnServer;
    }

    // A dome marker as the server publishes it (the networked sequence) arriving in the client world.
    public static Entity Marker(World world, float3 at, DomeSettings settings, double start)
    {
        var manager = world.EntityManager;
        var marker = manager.Instantiate(PrefabCollectionSystem.GetPrefabLookupMap(world).GuidToEntityMap[new PrefabGUID(DomeProtocol.NetworkedSequencePrefab)]);
        manager.SetComponentData(marker, new SpawnSequenceForEntity { SequenceGuid = new SequenceGUID(DomeProtocol.ElectricDomeSequence), PlayOnSelf = true });
        manager.SetComponentData(marker, new Translation { Value = at });
        manager.SetComponentData(marker, new Rotation { Value = DomeProtocol.EncodeTiming(settings, start) });
        manager.SetComponentData(marker, new LifeTime { Duration = DomeProtocol.EncodeRadius(settings.Radius), EndAction = LifeTimeEndAction.Destroy });
        return marker;
    }

    public static List<GameObject> Domes => EngineHost.Objects.Where(o => o.name == "WolfDashElectricDome").ToList();

    public static List<LineRenderer> Lines(GameObject root) => EngineHost.Objects
        .Where(o => o.transform.parent == root.transform).Select(o => o.GetComponent<LineRenderer>()).ToList();
}
