/*
 * Runs a timed boss attack against one player. While idle, Update checks every half second whether
 * the boss's aggro target is a listed player within 16 horizontal units, and once a 15-second
 * cooldown has passed it starts a warning that places a rune 3 units from that target. After the
 * 2-second warning, StartChannel starts a beam from the boss, restrains the target with a buff and
 * pins it to an anchor point while a 7-second countdown runs. The target is freed if another
 * player stands on the rune, or, when alone, if it touched the rune during the warning and 2
 * seconds remain; otherwise it is killed at the deadline. Cancel removes every spawned entity and
 * the restraint, and ResetAttempt also clears the timers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using ProjectM.Shared;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace WolfDashMechanic;

internal sealed class AngelSentence
{
    private readonly ManualLogSource log;
    private const double Cooldown = 15d;
    private const float WarningTime = 2f;
    private const float ChannelTime = 7f;
    private const float SoloRescueTime = 5f;
    private const float MaxRange = 16f;
    private const float RuneRadius = 1.5f;
    private const long MovementLock = 16L;
    private static readonly PrefabGUID MovementBuff = new(-266552360);
    /// <summary>
    /// Entity.Null means idle, and IsActive reads this field, so Cancel must null it to end an
    /// attempt.
    /// </summary>
    private Entity target;
    private Entity runeMarker;
    private Entity warning;
    private Entity beam;
    private Entity pulse;
    private Entity restraint;
    /// <summary>
    /// Rune centre chosen by TryFindRune; anchor is the target's position when the channel starts,
    /// and HoldTarget pulls the target back to it.
    /// </summary>
    private float3 rune;
    private float3 anchor;
    /// <summary>
    /// Fixed when the warning starts: true only when exactly one player is listed.
    /// </summary>
    private bool solo;
    /// <summary>
    /// Sticky flag: set once the lone target touches the rune during the warning, and only reset by
    /// the next StartWarning.
    /// </summary>
    private bool charged;
    /// <summary>
    /// Keeps ShowCount from logging the same floating-text failure on every tick.
    /// </summary>
    private bool textErrorReported;
    /// <summary>
    /// A nextCast of 0 means the cooldown is not armed yet, so the first valid probe only arms it
    /// instead of casting.
    /// </summary>
    private double nextProbe;
    private double nextCast;
    private double lockAt;
    /// <summary>
    /// 0 means no channel is running; IsChanneling and ReachedDeadline both depend on this.
    /// </summary>
    private double killAt;
    /// <summary>
    /// Last whole second shown, so the countdown is redrawn only when the number changes.
    /// </summary>
    private int lastCount;

    public AngelSentence(ManualLogSource log)
    {
        this.log = log;
    }

    internal bool IsActive => target != Entity.Null;
    internal bool IsChanneling => killAt != 0;

    internal bool ReachedDeadline(double now) => IsChanneling && now >= killAt;

    /// <summary>
    /// Both the half-second probe throttle and the cooldown must have passed before an idle
    /// instance does any work.
    /// </summary>
    internal bool ShouldUpdate(double now) => IsActive || (now >= nextProbe && now >= nextCast);

    /// <summary>
    /// Drops the restraint buff once the deadline has passed but keeps every other piece of state.
    /// </summary>
    internal void ExpireRestraint(EntityManager manager, double now)
    {
        if (ReachedDeadline(now))
        {
            ReleaseRestraint(manager);
        }
    }

    /// <summary>
    /// Runs one phase per call: idle probing, the warning until lockAt, then the channel until
    /// killAt. Returns true only after an execution where every listed player is the victim.
    /// </summary>
    internal bool Update(World world, Entity boss, List<(Entity Entity, float3 Position)> players, Func<float3, bool> inRoom, double now)
    {
        EntityManager manager = world.EntityManager;
        if (!IsActive)
        {
            if (!ShouldUpdate(now))
            {
                return false;
            }

            nextProbe = now + 0.5;
            // With no players, or with the boss out of the room, nextCast returns to 0, so a full
            // 15 s cooldown starts again at the next valid probe.
            if (players.Count == 0
                || !manager.TryGetComponentData<Translation>(boss, out Translation origin)
                || !inRoom(origin.Value))
            {
                nextCast = 0;
                return false;
            }
            if (!manager.TryGetComponentData(boss, out AggroConsumer aggro)
                || !TryPosition(players, aggro.AggroTarget.GetEntityOnServer(), out float3 chosenCandidate))
            {
                return false;
            }
            // Example: the first valid probe at t=100 sets nextCast to 115, and ShouldUpdate keeps
            // the boss idle until then.
            if (nextCast == 0)
            {
                nextCast = now + Cooldown;
                return false;
            }
            // Only xz is compared, so height differences never block the cast; the limit is 16² =
            // 256.
            if (math.distancesq(origin.Value.xz, chosenCandidate.xz) <= MaxRange * MaxRange)
            {
                StartWarning(world, boss, aggro.AggroTarget.GetEntityOnServer(), chosenCandidate, origin.Value, players, inRoom, now);
            }
            return false;
        }

        // The rune marker can disappear outside this class, and then the attempt is abandoned.
        if (!manager.Exists(runeMarker))
        {
            Cancel(manager);
            return false;
        }

        if (!IsChanneling)
        {
            if (!TryPosition(players, target, out float3 position))
            {
                Cancel(manager);
                return false;
            }
            charged |= solo && AtRune(position);
            if (now >= lockAt)
            {
                // Cancel runs before the exception is rethrown, so a failed start leaves no beam,
                // buff or marker behind.
                try
                {
                    if (!StartChannel(world, boss, position, players, now))
                    {
                        Cancel(manager);
                    }
                }
                catch
                {
                    Cancel(manager);
                    throw;
                }
            }
            return false;
        }

        if (!TargetAlive(manager))
        {
            Cancel(manager);
            return false;
        }

        if (now >= killAt)
        {
            // The target is copied here because Cancel sets the field to Entity.Null before the
            // kill.
            Entity victim = target;
            try
            {
                // The finally block makes sure the state is cleared even if showing the final zero
                // count throws.
                ShowCount(world, players, 0);
            }
            finally
            {
                Cancel(manager);
            }
            StatChangeUtility.KillEntity(manager, victim, boss, world.Time.ElapsedTime, StatChangeReason.Default, true);
            AngelSeals.TellPlayers(manager, players, "Sentença da Luz: o tempo acabou.");
            log.LogInfo($"ANJO_SENTENCA_EXECUCAO chefe={boss} alvo={victim}");
            return players.TrueForAll(player => player.Entity == victim);
        }
        // The beam or restraint may have expired or been removed, and the channel cannot go on
        // without them.
        if (!manager.Exists(beam) || !manager.Exists(restraint))
        {
            Cancel(manager);
            return false;
        }
        // Example: with killAt=107, a charged solo target is freed from t=105; in a group, any
        // non-target player on the rune frees it at once.
        if (solo ? charged && now >= killAt - 2.0 : HasRescuer(players))
        {
            Cancel(manager);
            AngelSeals.TellPlayers(manager, players, "Sentença da Luz rompida. Jogador libertado.");
            log.LogInfo($"ANJO_SENTENCA_ROMPIDA chefe={boss} solo={solo}");
            return false;
        }
        HoldTarget(manager);
        // Rounds up, so 4.3 s left shows 5 and the count only reaches 0 at the deadline.
        int count = (int)Math.Ceiling(killAt - now);
        if (count != lastCount)
        {
            lastCount = count;
            ShowCount(world, players, count);
            // At 2 and 1 the pulse light is replaced; it is larger at 1 and each one fades after
            // 0.9 s.
            if (count <= 2)
            {
                Destroy(manager, pulse);
                pulse = ShowLight(world, anchor, target, 0.9f, count == 2 ? 1.25f : 1.75f);
            }
        }
        return false;
    }

    /// <summary>
    /// Returns without changing any state when no rune spot or spear prefab is found, so the
    /// cooldown stays passed and the next probe tries again.
    /// </summary>
    private void StartWarning(World world, Entity boss, Entity victim, float3 position, float3 source, List<(Entity Entity, float3 Position)> players, Func<float3, bool> inRoom, double now)
    {
        if (!TryFindRune(world, position, source, inRoom, out rune))
        {
            return;
        }
        EntityManager manager = world.EntityManager;
        var lookup = PrefabCollectionSystem.GetPrefabLookupMap(world);
        if (!lookup.GuidToEntityMap.TryGetValue(new PrefabGUID(AngelWave.SpearPrefab), out Entity prefab))
        {
            return;
        }
        // The target is set before anything is spawned, so the catch block's Cancel can find and
        // clear partial work.
        target = victim;
        solo = players.Count == 1;
        charged = false;
        try
        {
            runeMarker = manager.Instantiate(prefab);
            AngelWave.PrepareWarning(manager, runeMarker, rune, quaternion.identity, 11);
            warning = ShowLight(world, position, target, WarningTime, 1.2f);
            lockAt = now + WarningTime;
            // The cooldown is counted from the start of the warning, not from the end of the
            // attempt.
            nextCast = now + Cooldown;
            AngelSeals.TellPlayers(manager, players, solo
                ? "Sentença da Luz! Pise na Runa de Ruptura ao lado do seu personagem durante o aviso de 2 segundos."
                : "Sentença da Luz! Quando o raio prender o alvo, um aliado deve pisar na Runa de Ruptura.");
            log.LogInfo($"ANJO_SENTENCA_AVISO chefe={boss} alvo={target} solo={solo} runa={rune}");
        }
        catch
        {
            Cancel(manager);
            throw;
        }
    }

    /// <summary>
    /// Returns false on any failure so the caller cancels; anything spawned before that point is
    /// removed by Cancel.
    /// </summary>
    private bool StartChannel(World world, Entity boss, float3 position, List<(Entity Entity, float3 Position)> players, double now)
    {
        EntityManager manager = world.EntityManager;
        var server = world.GetExistingSystemManaged<ServerScriptMapper>();
        if (server is null || !manager.TryGetComponentData<Translation>(boss, out Translation origin))
        {
            return false;
        }
        ServerGameManager game = server.GetServerGameManager();
        // The channel does not start if the target already carries the movement buff.
        if (game.TryGetBuff(target, MovementBuff.ToIdentifier(), out Entity existing))
        {
            return false;
        }
        float3 flat = position - origin.Value;
        flat.y = 0;
        // When the target stands within 0.1 units horizontally of the boss, the boss's current
        // rotation is used instead of a look direction.
        quaternion facing = math.lengthsq(flat) > 0.01f
            ? quaternion.LookRotationSafe(flat, new float3(0, 1, 0))
            : manager.GetComponentData<Rotation>(boss).Value;
        // Range is checked again at lock time, because the target may have moved during the
        // warning.
        if (math.lengthsq(flat) > MaxRange * MaxRange)
        {
            return false;
        }
        PaladinBeam.Face(manager, boss, facing);
        beam = PaladinBeam.BeginChannel(manager, game, boss, origin.Value, facing, ChannelTime);
        if (beam == Entity.Null)
        {
            return false;
        }
        if (!game.TryInstantiateBuffEntityImmediate(boss, target, MovementBuff, out restraint, null, 1))
        {
            return false;
        }
        // The buff ends at the same moment as the channel, so it expires even if Cancel never
        // runs.
        manager.SetComponentData(restraint, new LifeTime { Duration = ChannelTime, EndAction = LifeTimeEndAction.Destroy });
        manager.RemoveComponent<HideWeapon>(restraint);
        manager.RemoveComponent<DiminishingReturn>(restraint);
        manager.RemoveComponent<DiminishingReturnElement>(restraint);
        var flags = manager.GetComponentData<BuffModificationFlagData>(restraint);
        flags.ModificationTypes = MovementLock;
        manager.SetComponentData(restraint, flags);
        anchor = position;
        killAt = now + ChannelTime;
        // Starting at 7 means the first channel tick, where ceil(7 - small) is also 7, does not
        // redraw the count.
        lastCount = (int)ChannelTime;
        Destroy(manager, warning);
        warning = Entity.Null;
        HoldTarget(manager);
        ShowCount(world, players, lastCount);
        log.LogInfo($"ANJO_SENTENCA_CANALIZADA chefe={boss} alvo={target} runa_carregada={charged}");
        return true;
    }

    /// <summary>
    /// Pulls the target back when it is more than 0.02 units off horizontally or 0.75 off
    /// vertically. It keeps the current height when that is within 0.75 of the anchor, otherwise it
    /// uses the anchor's height, and it zeroes any velocity.
    /// </summary>
    private void HoldTarget(EntityManager manager)
    {
        if (manager.TryGetComponentData(target, out Translation translation))
        {
            float ground = translation.Value.y;
            if (math.distancesq(translation.Value.xz, anchor.xz) > 0.02f * 0.02f
                || math.abs(translation.Value.y - anchor.y) > 0.75f)
            {
                float3 restored = new(
                    anchor.x,
                    math.abs(translation.Value.y - anchor.y) < 0.75f ? ground : anchor.y,
                    anchor.z);
                manager.SetComponentData(target, new Translation { Value = restored });
                if (manager.HasComponent<LastTranslation>(target))
                {
                    manager.SetComponentData(target, new LastTranslation { Value = restored });
                }
            }
        }
        if (manager.TryGetComponentData(target, out Velocity velocity) && math.any(velocity.Value != float3.zero))
        {
            manager.SetComponentData(target, new Velocity());
        }
    }

    /// <summary>
    /// A box check: at most 1 unit of height difference and at most 1.5 units horizontal distance
    /// from the rune centre.
    /// </summary>
    private bool AtRune(float3 position)
    {
        return math.abs(position.y - rune.y) <= 1f
            && math.distancesq(position.xz, rune.xz) <= RuneRadius * RuneRadius;
    }

    /// <summary>
    /// The target itself never counts as its own rescuer.
    /// </summary>
    private bool HasRescuer(List<(Entity Entity, float3 Position)> players)
    {
        foreach ((Entity entity, float3 position) in players)
        {
            if (entity != target && AtRune(position))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Non-player entities only need live health; a player character also needs its user to be
    /// connected.
    /// </summary>
    private bool TargetAlive(EntityManager manager)
    {
        if (!manager.Exists(target) || !manager.TryGetComponentData(target, out Health health) || health.IsDead || health.Value <= 0)
        {
            return false;
        }
        return !manager.TryGetComponentData(target, out PlayerCharacter character)
               || (manager.TryGetComponentData(character.UserEntity, out User user) && user.IsConnected);
    }

    /// <summary>
    /// Entity.Null never matches, so a boss with no aggro target never finds a position.
    /// </summary>
    private static bool TryPosition(List<(Entity Entity, float3 Position)> players, Entity entity, out float3 position)
    {
        foreach ((Entity player, float3 value) in players)
        {
            if (player == entity && entity != Entity.Null)
            {
                position = value;
                return true;
            }
        }
        position = default;
        return false;
    }

    /// <summary>
    /// Tries four points 3 units from the target: both sides at right angles to the boss-to-target
    /// line, then beyond the target, then toward the boss. A point is used when it is in the room
    /// and a rune-sized circle there hits no static collision.
    /// </summary>
    private static bool TryFindRune(World world, float3 target, float3 boss, Func<float3, bool> inRoom, out float3 found)
    {
        found = default;
        if (!AngelWave.TryGetRoomTiles(world, out TileWorld tiles))
        {
            return false;
        }
        // When the boss and the target share an xz point, the direction falls back to +z.
        float2 direction = math.normalizesafe(target.xz - boss.xz, new float2(0f, 1f));
        float2 side = new(-direction.y, direction.x);
        using var polygon = TileCollisionHelper.CreateLinePolygon();
        var map = TileCollisionHelper.CreateMapData(polygon, tiles);
        foreach (float2 offset in new[] { side, -side, direction, -direction })
        {
            float3 candidate = target + new float3(offset.x, 0, offset.y) * 3f;
            if (inRoom(candidate)
                && !TileMapCollisionMath.CheckStaticCircle(
                    ref map,
                    candidate.xz,
                    TileLayerUtility.GetHeightLevel(candidate.y),
                    RuneRadius,
                    MapCollisionFlags.AbilityTargeting))
            {
                found = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Spawns a networked warning sequence that is tied to the unit and destroys itself after the
    /// given duration. Returns Entity.Null when the server or the sequence prefab is missing.
    /// </summary>
    private static Entity ShowLight(World world, float3 position, Entity unit, float duration, float scale)
    {
        EntityManager manager = world.EntityManager;
        var server = world.GetExistingSystemManaged<ServerScriptMapper>();
        if (server is null)
        {
            return Entity.Null;
        }
        Entity prefab = server.GetServerGameManager()._NetworkedSequence;
        if (!manager.Exists(prefab))
        {
            return Entity.Null;
        }
        Entity entity = manager.Instantiate(prefab);
        manager.SetComponentData(entity, new SpawnSequenceForEntity
        {
            SequenceGuid = PaladinBeam.Warning,
            Target = new NetworkedEntity(false, unit),
            Scale = scale,
        });
        manager.SetComponentData(entity, new Translation { Value = position });
        manager.SetComponentData(entity, new Rotation { Value = quaternion.identity });
        manager.SetComponentData(entity, new LifeTime { Duration = duration, EndAction = LifeTimeEndAction.Destroy });
        return entity;
    }

    /// <summary>
    /// The chat message is always sent. The floating number is spawned per player that has a user
    /// entity, and any failure in that part is only logged.
    /// </summary>
    private void ShowCount(World world, List<(Entity Entity, float3 Position)> players, int count)
    {
        EntityManager manager = world.EntityManager;
        AngelSeals.TellPlayers(manager, players, $"Sentença da Luz · {count} s");
        try
        {
            var server = world.GetExistingSystemManaged<ServerScriptMapper>();
            if (server is null
                || !manager.TryGetComponentData(server.GetSingletonEntity<RootPrefabCollection>(), out RootPrefabCollection root)
                || !root.PrefabLookupMap.GuidToEntityMap.TryGetValue(root.SCTCollectionPrefabGUID, out Entity collection)
                || !manager.TryGetComponentData(collection, out SCTTypeCollection types))
            {
                return;
            }
            // All text spawns are batched and played back once after the loop.
            using var commands = new EntityCommandBuffer(Allocator.Temp);
            foreach ((Entity entity, _) in players)
            {
                if (manager.TryGetComponentData(entity, out PlayerCharacter character) && manager.Exists(character.UserEntity))
                {
                    ScrollingCombatTextMessage.Create(manager, commands, types.SecondsValueKey.Key,
                        anchor + new float3(0, 2.25f, 0), new float3(1f, 0.8f, 0.3f), target, count,
                        types.Generic_Type, character.UserEntity);
                }
            }
            commands.Playback(manager);
        }
        catch (Exception exception)
        {
            if (!textErrorReported)
            {
                log.LogWarning($"Sentença da Luz, contador flutuante indisponível: {exception.Message}");
            }
            textErrorReported = true;
        }
    }

    /// <summary>
    /// Leaves nextCast unchanged, so a cancelled attempt still waits out the cooldown that began
    /// with its warning.
    /// </summary>
    internal void Cancel(EntityManager manager)
    {
        killAt = 0;
        ReleaseRestraint(manager);
        Destroy(manager, runeMarker);
        Destroy(manager, warning);
        Destroy(manager, beam);
        Destroy(manager, pulse);
        target = runeMarker = warning = beam = pulse = Entity.Null;
        lockAt = 0;
    }

    /// <summary>
    /// The field is cleared before the destroy call, so ReleaseRestraint can be called again
    /// without acting twice.
    /// </summary>
    private void ReleaseRestraint(EntityManager manager)
    {
        Entity buff = restraint;
        restraint = Entity.Null;
        Destroy(manager, buff);
    }

    /// <summary>
    /// Also clears the timers, so the next probe arms a fresh cooldown instead of casting at once.
    /// </summary>
    internal void ResetAttempt(EntityManager manager)
    {
        Cancel(manager);
        nextCast = nextProbe = 0;
    }

    /// <summary>
    /// Skips entities that no longer exist, including Entity.Null, and removes the others through a
    /// destroy event.
    /// </summary>
    private static void Destroy(EntityManager manager, Entity entity)
    {
        if (manager.Exists(entity))
        {
            DestroyUtility.CreateDestroyEvent(manager, entity, DestroyReason.Default, DestroyDebugReason.None);
        }
    }
}
