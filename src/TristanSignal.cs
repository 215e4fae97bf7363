/*
 * Encodes server-side boss warnings as networked sequence entities and decodes them on the client.
 * Lifetime, rotation and sync list carry the message. Every helper funnels into Create with a
 * sequence hash, a lifetime from these constants or an encounter class, and visibility and
 * audience options. Clients tell markers apart by lifetime within a 0.015 tolerance, so constants
 * compared in the same check must differ by more than that; line markers also pack their start
 * point into the rotation. The chat strings are matched exactly or by prefix on the client, so
 * editing them changes what it recognises.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using ProjectM.Shared;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace WolfDashMechanic;

internal static class TristanSignal
{
    /// <summary>
    /// LeapSequence carries almost every marker. GuardSequence is used only by CombatPose.
    /// </summary>
    internal const int LeapSequence = 1612669957;
    internal const int GuardSequence = -613539379;
    internal const float IndividualCircleMarkerTime = 4.19f;
    internal const float GroupCircleMarkerTime = 6.19f;
    internal const float ExecutionLaneMarkerTime = 4.53f;
    private const float CombatPoseLifetimeOffset = .13f;
    internal const string AlertMessage = "Tristan se prepara para a guarda. Fique atento.";
    internal const string GuardMessage = "FIQUE IMÓVEL por 4 segundos.";
    internal const string GuardEndMessage = "A guarda de Tristan terminou.";
    internal const string ResetMessage = "Tristan encerrou a caçada.";
    internal const string MarkMessage = "Tristan marcou você. Posição na caçada:";
    internal const string ExecutionMessage = "Execução de Tristan! Você está marcado e precisa ser salvo em 4 segundos.";
    internal const string ExecutionEndMessage = "A marca de execução do Tristan terminou.";
    /// <summary>
    /// GuardTime and MarkTime are read by TryDecode; AegisMarkerTime and ExecutionMarkerTime are
    /// read by IsAegis.
    /// </summary>
    private const float GuardTime = 4.38f;
    private const float MarkTime = 12.38f;
    internal const float AegisMarkerTime = 12.74f;
    private const float ExecutionMarkerTime = 4f;

    /// <summary>
    /// A per-user notice: passing user gives the marker Scale zero and syncs it only to that user.
    /// </summary>
    internal static Entity Publish(World world, Entity unit, Entity user, float3 point, TristanNotice notice)
    {
        float lifetime = notice == TristanNotice.Guard ? GuardTime : MarkTime;
        return Create(world, unit, point, quaternion.identity, LeapSequence, lifetime, user);
    }

    internal static Entity Animate(World world, Entity unit, float3 point, quaternion direction,
        int sequence, float lifetime) =>
        Create(world, unit, point, direction, sequence, lifetime, Entity.Null);

    /// <summary>
    /// Adds the offset so IsCombatPose can recognise it: a duration of 4 gives 4.13 and 7 gives
    /// 7.13, the only two values it accepts.
    /// </summary>
    internal static Entity CombatPose(World world, Entity boss, float3 point, quaternion direction, float duration) =>
        Animate(world, boss, point, direction, GuardSequence, duration + CombatPoseLifetimeOffset);

    internal static bool IsCombatPose(float duration) =>
        MathF.Abs(duration - 4.13f) < .015f || MathF.Abs(duration - 7.13f) < .015f;

    internal static Entity MarkWithAegis(World world, Entity unit, float3 point) =>
        Create(world, unit, point, quaternion.identity, LeapSequence, AegisMarkerTime, Entity.Null, true);

    internal static Entity PublishJadeAim(World world, Entity target, Entity boss, float3 point, float lifetime,
        IReadOnlyList<(Entity Entity, Entity User, float3 Origin)> players) =>
        Create(world, target, point, quaternion.identity, LeapSequence, lifetime, Entity.Null, true, boss, players);

    internal static Entity PublishJadeMine(World world, float3 point, float lifetime, Entity boss = default) =>
        Create(world, boss, point, quaternion.identity, LeapSequence, lifetime, Entity.Null, true);

    internal static Entity PublishJadeShotSound(World world, float3 muzzle) =>
        Create(world, Entity.Null, muzzle, quaternion.identity, LeapSequence, JadeEncounter.ShotSoundMarkerTime, Entity.Null, true);

    internal static Entity PublishBelmontLane(World world, float3 point, float lifetime) =>
        Create(world, Entity.Null, point, quaternion.identity, LeapSequence, lifetime, Entity.Null, true);

    internal static Entity PublishCristinaMark(World world, float3 point, float lifetime, Entity target = default,
        Entity secondary = default, quaternion? direction = null) =>
        Create(world, target, point, direction ?? quaternion.identity, LeapSequence, lifetime, Entity.Null, true,
            secondary);

    internal static Entity PublishBelmontChain(World world, Entity boss, float3 origin, float3 endpoint) =>
        Create(world, Entity.Null, endpoint, EncodeLineOrigin(origin, endpoint), LeapSequence, BelmontEncounter.ChainMarker, Entity.Null,
            true, boss);

    internal static Entity PublishFinaleCircle(World world, float3 point, bool group) =>
        Create(world, Entity.Null, point, quaternion.identity, LeapSequence,
            group ? GroupCircleMarkerTime : IndividualCircleMarkerTime, Entity.Null, true);

    internal static Entity PublishExecutionLane(World world, float3 origin, float3 endpoint) =>
        Create(world, Entity.Null, endpoint, EncodeLineOrigin(origin, endpoint), LeapSequence,
            ExecutionLaneMarkerTime, Entity.Null, true);

    /// <summary>
    /// Packs the origin into the vector part of a unit quaternion. Example: an origin 64 units
    /// along x from the endpoint gives axis (0.5, 0, 0) and w = sqrt(0.75) ≈ 0.866. Offsets longer
    /// than 0.7 × 128 = 89.6 units are clamped to that length in the same direction, which keeps w
    /// real.
    /// </summary>
    internal static quaternion EncodeLineOrigin(float3 origin, float3 endpoint)
    {
        var axis = (origin - endpoint) / 128;
        if (math.lengthsq(axis) > .49f) axis = math.normalizesafe(axis) * .7f;
        return new(new float4(axis, math.sqrt(1 - math.lengthsq(axis))));
    }

    /// <summary>
    /// Reverses EncodeLineOrigin. A negative w means the quaternion's sign was flipped, so the
    /// vector part is negated back; the example above decodes to endpoint + (64, 0, 0).
    /// </summary>
    internal static float3 DecodeLineOrigin(float3 endpoint, quaternion rotation) =>
        endpoint + rotation.value.xyz * (rotation.value.w < 0 ? -128 : 128);

    internal static Entity MarkExecution(World world, Entity unit, float3 point) =>
        Create(world, unit, point, quaternion.identity, LeapSequence, ExecutionMarkerTime, Entity.Null, true);

    /// <summary>
    /// True for the aegis marker lifetime or the execution marker lifetime.
    /// </summary>
    internal static bool IsAegis(float lifetime) =>
        MathF.Abs(lifetime - AegisMarkerTime) < .015f || MathF.Abs(lifetime - ExecutionMarkerTime) < .015f;

    /// <summary>
    /// Placed with no target, no user and not hidden, so the marker gets Scale 1 and is visible.
    /// </summary>
    internal static Entity PlaceWarning(World world, float3 point, float lifetime) =>
        Create(world, Entity.Null, point, quaternion.identity, PaladinBeam.Warning.GuidHash, lifetime, Entity.Null);

    /// <summary>
    /// Instantiates the server game manager's networked sequence prefab and writes target,
    /// position, rotation and lifetime.
    /// </summary>
    private static Entity Create(World world, Entity target, float3 point, quaternion direction,
        int sequence, float lifetime, Entity user, bool hidden = false, Entity secondary = default,
        IReadOnlyList<(Entity Entity, Entity User, float3 Origin)> audience = null)
    {
        var scripts = world.GetExistingSystemManaged<ServerScriptMapper>();
        var manager = world.EntityManager;
        // Returns Entity.Null when the script mapper or the prefab is missing.
        if (scripts is null || !manager.Exists(scripts.GetServerGameManager()._NetworkedSequence)) return Entity.Null;
        var signalEntity = manager.Instantiate(scripts.GetServerGameManager()._NetworkedSequence);
        try
        {
            manager.SetComponentData(signalEntity, new SpawnSequenceForEntity
            {
                SequenceGuid = new(sequence),
                Target = new(false, target),
                SecondaryTarget = new(false, secondary),
                PlayOnSelf = target == Entity.Null,
                Scale = user == Entity.Null && !hidden ? 1 : 0
            });
            manager.SetComponentData(signalEntity, new Translation { Value = point });
            manager.SetComponentData(signalEntity, new Rotation { Value = direction });
            // The Destroy end action makes each marker remove itself when its lifetime runs out.
            manager.SetComponentData(signalEntity, new LifeTime
            {
                Duration = lifetime,
                EndAction = LifeTimeEndAction.Destroy
            });
            // The marker is limited to chosen users. A non-empty audience takes precedence over
            // the single user.
            if (user != Entity.Null || (audience is not null && audience.Count > 0))
            {
                if (!manager.HasComponent<ProjectM.Network.OnlySyncToUsersTag>(signalEntity))
                    manager.AddComponent<ProjectM.Network.OnlySyncToUsersTag>(signalEntity);
                var users = manager.HasBuffer<ProjectM.Network.SyncToUserBuffer>(signalEntity)
                    ? manager.GetBuffer<ProjectM.Network.SyncToUserBuffer>(signalEntity)
                    : manager.AddBuffer<ProjectM.Network.SyncToUserBuffer>(signalEntity);
                // Clears any entries already in the buffer, so only the users chosen here receive
                // the marker.
                users.Clear();
                if (audience is not null && audience.Count > 0)
                {
                    foreach (var (_, audienceUser, _) in audience) users.Add(new()
                    {
                        UserEntity = audienceUser
                    });
                }
                else users.Add(new() { UserEntity = user });
            }
            return signalEntity;
        }
        catch
        {
            // A partly set-up marker is destroyed before the exception is rethrown.
            Destroy(manager, signalEntity);
            throw;
        }
    }

    /// <summary>
    /// Recognises only the guard and mark lifetimes; any other lifetime returns false.
    /// </summary>
    internal static bool TryDecode(float lifetime, out TristanNotice notice)
    {
        // The out value must be assigned on every path; on false it stays Guard and callers ignore
        // it.
        notice = TristanNotice.Guard;
        if (MathF.Abs(lifetime - GuardTime) < .015f)
        {
            notice = TristanNotice.Guard;
            return true;
        }
        if (MathF.Abs(lifetime - MarkTime) < .015f)
        {
            notice = TristanNotice.Mark;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Does nothing for an entity that no longer exists; otherwise it raises a destroy event.
    /// </summary>
    internal static void Destroy(EntityManager manager, Entity entity)
    {
        if (manager.Exists(entity))
            DestroyUtility.CreateDestroyEvent(manager, entity, DestroyReason.Default, DestroyDebugReason.None);
    }
}

/// <summary>
/// The warning a per-user Tristan marker or chat notice carries: stand still (Guard) or hunted (Mark).
/// </summary>
internal enum TristanNotice
{
    Guard,
    Mark,
}
