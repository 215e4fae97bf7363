using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using WolfDashMechanic;
namespace WolfDashMechanic;

internal sealed class DungeonRoomAttempt
{
    /// <summary>
    /// Observe returns these outcomes: None keeps the attempt running, Wipe and Empty both end it.
    /// </summary>
    internal enum ResetReason
    {
        None,
        Wipe,
        Empty
    }

    private const int InCombatBuff = 1420967901;
    private const double EmptyGraceSeconds = 3;
    private readonly Entity heart;
    private readonly Entity room;
    private readonly MethodInfo floorAt;
    private readonly PropertyInfo floorRoom;
    private readonly float3 home;
    private readonly List<Entity> lastLiving = new();
    private readonly List<Entity> living = new();
    /// <summary>
    /// NaN means the room is not being timed as empty; it is set only on the first empty tick of an
    /// attempt.
    /// </summary>
    private double emptySince = double.NaN;

    public DungeonRoomAttempt(
        Entity heart,
        Entity room,
        MethodInfo floorAt,
        PropertyInfo floorRoom,
        float3 home)
    {
        this.heart = heart;
        this.room = room;
        this.floorAt = floorAt;
        this.floorRoom = floorRoom;
        this.home = home;
    }

    /// <summary>
    /// Should be called once per tick; lastLiving and emptySince carry the attempt across calls.
    /// </summary>
    internal ResetReason Observe(
        EntityManager manager,
        Entity boss,
        Health health,
        List<(Entity Entity, float3 Position)> players,
        double now)
    {
        var target = manager.TryGetComponentData(boss, out AggroConsumer aggro)
            ? aggro.AggroTarget.GetEntityOnServer()
            : Entity.Null;
        // Any of these shows the fight already began: players seen earlier, a running empty timer,
        // or a damaged boss.
        var attempted = lastLiving.Count > 0 || !double.IsNaN(emptySince)
            || health.Value < health.MaxHealth.Value;
        // An idle, full-health boss with no aggro target returns before living is filled.
        if (!attempted && target == Entity.Null) return ResetReason.None;
        foreach (var player in players)
        {
            if (!Contains(player.Position)) continue;
            living.Add(player.Entity);
            attempted |= player.Entity == target;
        }
        // living is scratch space, cleared here so the next tick starts empty; lastLiving only
        // remembers players during an attempt.
        if (living.Count > 0)
        {
            lastLiving.Clear();
            if (attempted) lastLiving.AddRange(living);
            living.Clear();
            emptySince = double.NaN;
            return ResetReason.None;
        }
        if (!attempted) return ResetReason.None;
        // TrueForAll on an empty list returns true, so the Count check stops an empty room from
        // counting as a wipe.
        var wiped = lastLiving.Count > 0 && lastLiving.TrueForAll(player => manager.Exists(player)
            && (manager.HasComponent<Dead>(player) || manager.TryGetComponentData(
                player, out Health playerHealth) && (playerHealth.IsDead
                || playerHealth.Value <= 0f)));
        // Clearing here means only the first empty tick can report Wipe; later ticks can only
        // reach Empty.
        lastLiving.Clear();
        if (double.IsNaN(emptySince)) emptySince = now;
        // With EmptyGraceSeconds of 3, emptySince set at 10 returns None at 12.5 and Empty at 13;
        // a wipe skips the wait.
        if (!wiped && now - emptySince < EmptyGraceSeconds) return ResetReason.None;
        emptySince = double.NaN;
        return wiped ? ResetReason.Wipe : ResetReason.Empty;
    }

    internal void RecoverBoss(World world, Entity boss, Health health)
    {
        var manager = world.EntityManager;
        AngelWave.InterruptNativeCast(world, boss);
        // Current and recovery health are both set to max, so the boss comes back fully healed.
        health.Value = health.MaxRecoveryHealth = health.MaxHealth.Value;
        manager.SetComponentData(boss, health);
        if (manager.HasBuffer<AggroBuffer>(boss)) manager.GetBuffer<AggroBuffer>(boss).Clear();
        if (manager.HasBuffer<AlertBuffer>(boss)) manager.GetBuffer<AlertBuffer>(boss).Clear();
        if (manager.TryGetComponentData(boss, out AggroConsumer consumer))
        {
            consumer.AlertTarget = consumer.AggroTarget = default;
            manager.SetComponentData(boss, consumer);
        }
        // The spawn point is used only when Contains places it on this room's floor; otherwise
        // home is used.
        var position = manager.TryGetComponentData(boss, out SpawnTransform spawn)
            && Contains(spawn.Position) ? spawn.Position : home;
        if (manager.HasComponent<Translation>(boss)) manager.SetComponentData(
            boss, new Translation { Value = position });
        if (manager.HasComponent<LastTranslation>(boss))
            manager.SetComponentData(boss, new LastTranslation { Value = position });
        if (manager.HasComponent<Velocity>(boss)) manager.SetComponentData(boss, default(Velocity));
        if (manager.HasBuffer<ProjectM.Pathfinding.PathBuffer>(boss))
            manager.GetBuffer<ProjectM.Pathfinding.PathBuffer>(boss).Clear();
        if (manager.HasBuffer<BuffBuffer>(boss))
        {
            // The buffer is fetched read-only; the loop stops after the first live buff whose hash
            // matches InCombatBuff.
            foreach (var buff in manager.GetBuffer<BuffBuffer>(boss, true))
            {
                if (buff.PrefabGuid.GuidHash != InCombatBuff || !manager.Exists(buff.Entity))
                    continue;
                TristanSignal.Destroy(manager, buff.Entity);
                break;
            }
        }
    }

    private bool Contains(float3 position)
    {
        // Positions that are not finite, or more than 1.5 from home's height, are rejected, so y =
        // 11.6 against home.y = 10 fails.
        if (!math.all(math.isfinite(position)) || math.abs(position.y - home.y) > 1.5f)
            return false;
        // Reflection writes the out value into args[2]; the call must return a boxed true and that
        // value must match room.
        object[] args = { heart, position, null };
        return floorAt.Invoke(null, args) is true && floorRoom.GetValue(args[2]) is Entity found
            && found == room;
    }
}
