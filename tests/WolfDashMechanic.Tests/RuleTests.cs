using System.Diagnostics;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace WolfDashMechanic.Tests;

// Rules that the files of the first build hold on their own, each through the file's own entry point.
public sealed class RuleTests : IDisposable
{
    readonly World world = new("Server");
    EntityManager Manager => world.EntityManager;

    public void Dispose() => world.Dispose();

    Entity Unit(float health, float max)
    {
        var unit = Manager.CreateEntity();
        Manager.AddComponentData(unit, new Health { Value = health, MaxHealth = new(max), MaxRecoveryHealth = max });
        return unit;
    }

    Entity Hit(Entity target, float change)
    {
        var hit = Manager.CreateEntity();
        Manager.AddComponentData(hit, new StatChangeEvent { StatType = StatType.Health, Entity = target, Change = change });
        return hit;
    }

    [Fact]
    public void DashStagesAreKeyedByGroupAndCast()
    {
        Assert.True(DashCatalog.TryGetStage(280173050, -1029129774, out var stage));
        Assert.Equal(new DashStage(DashType.Double, 2, 2, DashCatalog.FinalDash), stage);
        Assert.True(DashCatalog.TryGetStage(-1161539168, -1029129774, out stage));
        Assert.Equal(DashType.Triple, stage.Type);
        Assert.False(DashCatalog.TryGetStage(920051497, 1616317869, out _));
    }

    [Fact]
    public void PhaseHitIsClippedAtTheThresholdThenTwoSecondsOfImmunity()
    {
        var phases = new DungeonPhaseProtection(new ManualLogSource("test"));
        var boss = Unit(10000, 10000);
        phases.Register(boss, "ev107:tristan", -1968372384);
        var stats = world.GetOrCreateSystemManaged<StatChangeSystem>();
        long now = 1000;

        var first = Hit(boss, -3000);
        phases.BeforeDamage(Manager, now);
        Assert.InRange(Manager.GetComponentData<StatChangeEvent>(first).Change, -1000.01f, -1000f);
        stats.Update();
        phases.AfterDamage(Manager, now);
        Assert.True(Manager.GetComponentData<Health>(boss).Value < 9000);

        var shielded = Hit(boss, -500);
        phases.BeforeDamage(Manager, now + Stopwatch.Frequency);
        Assert.False(Manager.Exists(shielded));

        var after = Hit(boss, -500);
        phases.BeforeDamage(Manager, now + 2 * Stopwatch.Frequency + 1);
        Assert.Equal(-500, Manager.GetComponentData<StatChangeEvent>(after).Change);
    }

    [Fact]
    public void BossHealthAndLevelWrites()
    {
        var boss = Unit(1500, 2000);
        DungeonBossHealth.SetHealth(Manager, boss, Manager.GetComponentData<Health>(boss), 1000, false);
        Assert.Equal(1000, Manager.GetComponentData<Health>(boss).Value);
        DungeonBossHealth.SetHealth(Manager, boss, Manager.GetComponentData<Health>(boss), 5000, true);
        Assert.Equal(5000, Manager.GetComponentData<Health>(boss).Value);

        Manager.AddComponentData(boss, new UnitLevel { Level = new(60) });
        DungeonBossHealth.SetLevel(Manager, boss, 0);
        Assert.Equal(60, Manager.GetComponentData<UnitLevel>(boss).Level.Value);
        DungeonBossHealth.SetLevel(Manager, boss, 90);
        Assert.Equal(90, Manager.GetComponentData<UnitLevel>(boss).Level.Value);

        Assert.False(DungeonBossHealth.TrySetNativeModifier(world, boss, 100000));
        world.GetOrCreateSystemManaged<ServerScriptMapper>();
        var marker = Manager.CreateEntity();
        Manager.AddBuffer<BuffBuffer>(boss).Add(new BuffBuffer { Entity = marker, PrefabGuid = new(-1954355403) });
        Assert.True(DungeonBossHealth.TrySetNativeModifier(world, boss, 100000));
        Assert.True(DungeonBossHealth.TrySetNativeModifier(world, boss, 80000));
        var modifier = Assert.Single(Manager.GetBuffer<ModifyUnitStatBuff_DOTS>(marker));
        Assert.Equal(80000, modifier.Value);
    }

    [Fact]
    public void TristanMarkerCarriesItsKindInLifeTime()
    {
        Assert.Equal(Entity.Null, TristanSignal.Publish(world, Entity.Null, Entity.Null, float3.zero, TristanNotice.Mark));
        var prefab = Manager.CreateEntity(ComponentType.ReadWrite<ProjectM.Sequencer.SpawnSequenceForEntity>(),
            ComponentType.ReadWrite<Translation>(), ComponentType.ReadWrite<Rotation>(), ComponentType.ReadWrite<LifeTime>());
        world.GetOrCreateSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap.GuidToEntityMap[new PrefabGUID(651179295)] = prefab;
        world.GetOrCreateSystemManaged<ServerScriptMapper>();

        var user = Manager.CreateEntity();
        var marker = TristanSignal.Publish(world, Entity.Null, user, new float3(1, 2, 3), TristanNotice.Mark);
        Assert.True(TristanSignal.TryDecode(Manager.GetComponentData<LifeTime>(marker).Duration, out var notice));
        Assert.Equal(TristanNotice.Mark, notice);
        Assert.Equal(user, Assert.Single(Manager.GetBuffer<ProjectM.Network.SyncToUserBuffer>(marker)).UserEntity);
        Assert.False(TristanSignal.TryDecode(TristanSignal.AegisMarkerTime, out _));
    }
}
