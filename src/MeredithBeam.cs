/*
 * Runs a timed beam attack for a boss inside one room. When the boss is at or below 75% health and
 * its aggro target is a connected, living player in the same room, warning sequences appear at the
 * target and at up to two random nearby points. After a 1.5-second windup, an immortal,
 * non-aggroable eye entity spawns at each marked point and lives for 8 seconds. Update is a
 * per-tick state machine on Stopwatch seconds: live eyes come first, then a pending impact, then a
 * new cast gated by the cooldown. Room checks go through the injected reflection method and
 * property.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace WolfDashMechanic;

internal sealed class MeredithBeam
{
    private readonly ManualLogSource logger;
    private readonly Entity heartEntity;
    private readonly Entity roomEntity;
    /// <summary>
    /// Invoked statically with (heart, position, out slot); its bool result says whether a floor
    /// was found, and the filled slot is read through floorRoomProperty.
    /// </summary>
    private readonly MethodInfo floorAtMethod;
    private readonly PropertyInfo floorRoomProperty;
    internal const int BossPrefab = 850_622_034;
    private const int EyePrefab = -1_254_618_756;
    private const int WarningSequence = -883_663_849;
    private const double Windup = 1.5d;
    private const float Duration = 8f;
    private const int BeamCount = 3;
    /// <summary>
    /// The three arrays share indices. markedCount counts filled impact and warning slots, and
    /// eyeCount counts eyes packed at the front of eyes.
    /// </summary>
    private readonly float3[] impacts = new float3[BeamCount];
    private readonly Entity[] eyes = new Entity[BeamCount];
    private readonly Entity[] warnings = new Entity[BeamCount];
    private int markedCount;
    private int eyeCount;
    /// <summary>
    /// Seconds derived from Stopwatch ticks. An impactAt of 0 means no impact is pending.
    /// </summary>
    private double nextCast;
    private double impactAt;
    private double eyeEndsAt;
    private Team? casterTeam;
    private PrefabGUID? casterFaction;
    public MeredithBeam(ManualLogSource log, Entity heart, Entity room, MethodInfo floorAt, PropertyInfo floorRoom)
    {
        logger = log;
        heartEntity = heart;
        roomEntity = room;
        floorAtMethod = floorAt;
        floorRoomProperty = floorRoom;
    }
    /// <summary>
    /// The cooldown in nextCast alone does not make the attack active.
    /// </summary>
    internal bool IsActive => impactAt != 0d || eyeCount > 0;
    internal void ResetAttempt()
    {
        nextCast = 0d;
    }
    internal void CancelAttempt(EntityManager manager)
    {
        // Walks every warning slot, including Entity.Null slots left by a cast that marked fewer
        // than three points.
        foreach (var w in warnings) TristanSignal.Destroy(manager, w);
        for (var x = 0; x < eyeCount; x++) TristanSignal.Destroy(manager, eyes[x]);
        Array.Clear(warnings);
        eyeCount = markedCount = 0;
        impactAt = eyeEndsAt = nextCast = 0d;
    }
    internal void Update(World world, Entity boss, long timestamp)
    {
        var manager = world.EntityManager;
        // For example, 30,000,000 ticks at a frequency of 10,000,000 gives 3.0 seconds.
        var now = timestamp / (double)Stopwatch.Frequency;
        if (eyeCount > 0)
        {
            // Walks backward so the swap-removal below never skips an unvisited eye. Eyes that no
            // longer exist are dropped at once, and existing ones are destroyed after eyeEndsAt.
            for (var index = eyeCount - 1; index >= 0; index--)
            {
                var id = eyes[index];
                if (manager.Exists(id))
                {
                    if (now < eyeEndsAt) continue;
                    DestroyUtility.CreateDestroyEvent(manager, id, DestroyReason.Default, DestroyDebugReason.None);
                }
                // Moves the last eye into the freed slot. When index is the last slot, the eye is
                // copied onto itself and simply dropped from the count.
                eyes[index] = eyes[--eyeCount];
            }
            // No new cast can start while any eye is still tracked.
            return;
        }
        if (impactAt != 0d)
        {
            if (now < impactAt) return;
            impactAt = 0d;
            // One end time is shared by all eyes of this cast.
            eyeEndsAt = now + Duration;
            for (var beam = 0; beam < markedCount; beam++)
            {
                var impact = impacts[beam];
                var entity = SpawnEye(world, impact);
                // A failed spawn is skipped, so eyeCount can be lower than markedCount. If it
                // reaches zero, the next tick goes straight to the cast checks.
                if (entity == Entity.Null) continue;
                eyes[eyeCount++] = entity;
                logger.LogInfo($"MEREDITH_RAIO_IMPACTO chefe={boss} raio={beam + 1} olho={entity} posicao={impact}");
            }
            markedCount = 0;
            return;
        }
        if (now < nextCast || !manager.Exists(boss) || manager.HasComponent<SpawnTag>(boss) ||
            !manager.TryGetComponentData<Health>(boss, out var health) || health.IsDead || health.Value <= 0f || health.MaxHealth.Value <= 0f)
        {
            return;
        }
        var ratio = health.Value / health.MaxHealth.Value;
        // Example: 600/1000 gives 0.6 and may cast, while 800/1000 gives 0.8 and returns.
        if (ratio > 0.75f || !TryCombatTarget(manager, boss, out var target) || !InRoom(manager, target) || !InRoom(manager, boss)) return;
        var center = manager.GetComponentData<Translation>(target).Value;
        warnings[0] = ShowWarning(world, center);
        // When the first warning fails, nothing is recorded and no cooldown is set, so the cast is
        // retried on the next tick.
        if (warnings[0] == Entity.Null) return;
        // Team and faction are captured now because SpawnEye copies them onto the eyes later.
        casterTeam = manager.TryGetComponentData<Team>(boss, out var team) ? team : null;
        casterFaction = manager.TryGetComponentData<FactionReference>(boss, out var faction) ? faction.FactionGuid._Value : null;
        impacts[0] = center;
        markedCount = 1;
        // Stops at BeamCount, when no valid point is found, or when a warning fails. In the last
        // case, the impact slot for that point is not filled.
        while (markedCount < BeamCount && TryFindNearbyImpact(center, out var nearby))
        {
            warnings[markedCount] = ShowWarning(world, nearby);
            if (warnings[markedCount] == Entity.Null) break;
            impacts[markedCount++] = nearby;
        }
        impactAt = now + Windup;
        // The cooldown counts from the cast. A ratio of 0.4 gives 10 seconds and 0.41 gives 16.
        // The 1.5-second windup plus 8 seconds of eyes leaves 0.5 seconds of the shorter cooldown.
        nextCast = now + (ratio <= 0.4f ? 10 : 16);
        logger.LogInfo($"MEREDITH_RAIO_AVISO chefe={boss} raios={markedCount} centro={center} vida={health.Value}/{health.MaxHealth.Value}");
    }
    private bool TryFindNearbyImpact(float3 center, out float3 impact)
    {
        // Up to 48 tries: the first 32 sample a ring from 2.5 to 7 units, and the last 16 sample a
        // tighter ring from 1.25 to 3.
        for (var attempt = 0; attempt < 48; attempt++)
        {
            var minimumRadius = attempt < 32 ? 2.5f : 1.25f;
            var maximumRadius = attempt < 32 ? 7f : 3f;
            // Distance is uniform in radius, so points cluster toward the inner edge of the ring.
            var distance = math.lerp(minimumRadius, maximumRadius, System.Random.Shared.NextSingle());
            math.sincos(System.Random.Shared.NextSingle() * (2f * math.PI), out var sine, out var cosine);
            var candidate = center + new float3(cosine * distance, 0f, sine * distance);
            var tooClose = false;
            // A candidate is rejected if it lies within the current minimum radius of any marked
            // point, including the center target.
            for (var index = 0; index < markedCount; index++) tooClose |= math.distancesq(candidate, impacts[index]) < minimumRadius * minimumRadius;
            if (!tooClose && InRoom(candidate))
            {
                impact = candidate;
                return true;
            }
        }
        impact = default;
        return false;
    }
    private bool InRoom(EntityManager manager, Entity unit)
    {
        // Returns false when the heart or room entity is gone, or when the unit has no
        // Translation.
        if (!manager.Exists(heartEntity) || !manager.Exists(roomEntity) || !manager.TryGetComponentData<Translation>(unit, out var translation)) return false;
        return InRoom(translation.Value);
    }
    private bool InRoom(float3 position)
    {
        // NaN or infinite coordinates are rejected before the reflective call.
        if (!math.all(math.isfinite(position))) return false;
        var arguments = new object[] { heartEntity, position, null };
        // arguments[2] is filled by Invoke as the out parameter. Its room must equal roomEntity.
        if (floorAtMethod.Invoke(null, arguments) is bool found && found && floorRoomProperty.GetValue(arguments[2]) is Entity floorRoom) return floorRoom == roomEntity;
        return false;
    }
    private static bool TryCombatTarget(EntityManager manager, Entity boss, out Entity target)
    {
        target = Entity.Null;
        if (!manager.TryGetComponentData<AggroConsumer>(boss, out var consumer)) return false;
        target = consumer.AggroTarget.GetEntityOnServer();
        // The target must be a player whose user entity is connected and whose health is alive.
        // target may hold a non-null entity even when the method returns false.
        return manager.Exists(target) && manager.TryGetComponentData<PlayerCharacter>(target, out var character) && manager.Exists(character.UserEntity) &&
            manager.TryGetComponentData<User>(character.UserEntity, out var user) && user.IsConnected && manager.TryGetComponentData<Health>(target, out var health) && !health.IsDead && health.Value > 0f;
    }
    private static Entity ShowWarning(World world, float3 position)
    {
        var manager = world.EntityManager;
        // Returns Entity.Null when the script mapper system is missing.
        if (!(world.GetExistingSystemManaged<ServerScriptMapper>() is { } mapper)) return Entity.Null;
        var sequence = mapper.GetServerGameManager()._NetworkedSequence;
        if (!manager.Exists(sequence)) return Entity.Null;
        // Clones the networked sequence entity and retargets it to the warning sequence at the
        // given position.
        var w = manager.Instantiate(sequence);
        manager.SetComponentData(w, new SpawnSequenceForEntity
        {
            SequenceGuid = new(WarningSequence),
            PlayOnSelf = true,
            Scale = 1f
        });
        manager.SetComponentData(w, new Translation { Value = position });
        manager.SetComponentData(w, new Rotation { Value = quaternion.identity });
        // This lifetime equals Windup, so the warning expires as the eyes spawn.
        manager.SetComponentData(w, new LifeTime { Duration = 1.5f, EndAction = LifeTimeEndAction.Destroy });
        return w;
    }
    private Entity SpawnEye(World world, float3 position)
    {
        if (!(world.GetExistingSystemManaged<ServerScriptMapper>() is { } mapper)) return Entity.Null;
        var manager = world.EntityManager;
        var entity = mapper.GetServerGameManager().InstantiateEntityImmediate(Entity.Null, new(EyePrefab));
        if (entity == Entity.Null) return Entity.Null;
        try
        {
            manager.SetComponentData(entity, new Translation { Value = position });
            manager.SetComponentData(entity, new LastTranslation { Value = position });
            var spawn = manager.GetComponentData<SpawnTransform>(entity);
            spawn.Position = position;
            manager.SetComponentData(entity, spawn);
            manager.RemoveComponent<MoveEntity>(entity);
            manager.RemoveComponent<SnapToHeight>(entity);
            // Uses the values captured at the last cast. If the boss had none, the prefab's own
            // values stay.
            if (casterTeam is { } team) manager.SetComponentData(entity, team);
            if (casterFaction is { } faction) manager.SetComponentData(entity, new FactionReference { FactionGuid = new(faction) });
            var aggroable = manager.GetComponentData<Aggroable>(entity);
            aggroable.Value = new(false);
            manager.SetComponentData(entity, aggroable);
            // The component is added first when absent so that the following SetComponentData has
            // a component to write.
            if (!manager.HasComponent<Immortal>(entity)) manager.AddComponent<Immortal>(entity);
            manager.SetComponentData(entity, new Immortal { IsImmortal = true });
            if (!manager.HasComponent<CanPreventDisableWhenNoPlayersInRange>(entity)) manager.AddComponent<CanPreventDisableWhenNoPlayersInRange>(entity);
            manager.SetComponentData(entity, new CanPreventDisableWhenNoPlayersInRange { CanDisable = new(false) });
            var consumer = manager.GetComponentData<AggroConsumer>(entity);
            consumer.PreCombatPosition = position;
            consumer.Active = new(false);
            manager.SetComponentData(entity, consumer);
            if (!manager.HasComponent<LifeTime>(entity)) manager.AddComponent<LifeTime>(entity);
            // Matches eyeEndsAt, so the lifetime end and Update's own destroy fall at the same
            // time.
            manager.SetComponentData(entity, new LifeTime { Duration = Duration, EndAction = LifeTimeEndAction.Destroy });
            if (!manager.HasComponent<Age>(entity)) manager.AddComponent<Age>(entity);
            return entity;
        }
        catch
        {
            // Queues destruction of the partly configured eye and rethrows to the caller.
            DestroyUtility.CreateDestroyEvent(manager, entity, DestroyReason.Default, DestroyDebugReason.None);
            throw;
        }
    }
}
