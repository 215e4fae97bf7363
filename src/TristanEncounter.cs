/*
 * Runs a boss mechanic on the server, one tick at a time. The caller passes the boss entity, the
 * current time and a damage switch to Update. Update checks that the boss is still valid. It
 * rebuilds the list of living, connected players inside the arena room and resets the attempt on a
 * wipe or a lost target. TryBeginPhaseCycle then maps health fractions of 90%, 50% and 30% to the
 * stillness guard, the execution and the finale, and starts each on a cooldown. Otherwise Update
 * advances the current Stage. All stages share the deadline, the saved move speeds that
 * ReleaseBoss restores, and the signal entity maps. EndMechanic clears every stage, and Cancel
 * also resets the one-shot flags so a fresh attempt can begin.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace WolfDashMechanic;

/// <summary>
/// Server-side mechanic for the Tristan encounter, applied to every player in the arena.
/// </summary>
internal sealed class TristanEncounter
{
    internal const int BossPrefab = -1449631170;
    /// <summary>
    /// Countdown before the guard starts, before an execution mark and before each finale circle
    /// appears. The chat texts say "3 segundos", so change them together with this value.
    /// </summary>
    internal const float MarkWarningSeconds = 3f;
    /// <summary>
    /// Equals MarkWarningSeconds plus GuardSeconds (3 + 4), so the pose lasts through both the
    /// warning and the guard.
    /// </summary>
    internal const float GuardPoseSeconds = 7f;
    internal const float ExecutionSeconds = 4f;
    /// <summary>
    /// Fraction of maximum health at or below which the execution phase begins, so 0.5 means half
    /// health.
    /// </summary>
    private const float ExecutionHealth = 0.5f;
    /// <summary>
    /// Flat damage the execution deals when nobody intercepts it; it is applied only when Update's
    /// applyDamage is true.
    /// </summary>
    private const float ExecutionDamage = 10_000f;
    internal const float InterceptRadius = 0.85f;
    /// <summary>
    /// Fraction of maximum health at or below which the finale phase begins. TryBeginPhaseCycle
    /// checks this value before ExecutionHealth and Threshold.
    /// </summary>
    private const float FinaleHealth = 0.30f;
    /// <summary>
    /// Radius of the blue circle that only the targeted player may stand in during a finale dash.
    /// </summary>
    internal const float IndividualRadius = 1.25f;
    /// <summary>
    /// Radius of the green circle that needs at least two living players when the group check
    /// resolves.
    /// </summary>
    internal const float GroupRadius = 3f;
    private const float IndividualWarning = 4f;
    private const float GroupWarning = 6f;
    /// <summary>
    /// Half-width of the swept lane behind a finale dash; a player inside it is defeated.
    /// </summary>
    private const float DashRadius = 0.90f;
    /// <summary>
    /// Fraction of maximum health at or below which the stillness guard phase begins.
    /// </summary>
    private const float Threshold = 0.9f;
    /// <summary>
    /// Duration of the arc from the boss position to the arena center, used by both phase jumps.
    /// </summary>
    private const double JumpSeconds = 1.1;
    private const double GuardSeconds = 4d;
    /// <summary>
    /// Duration of the hunt dash and of each finale dash. Both interpolate boss position over this
    /// time.
    /// </summary>
    private const double HuntDashSeconds = 0.16d;
    /// <summary>
    /// Sequence ids passed to TristanSignal.Animate for the roll, thrust and jump animations.
    /// </summary>
    private const int RollSequence = -1520398746;
    private const int ThrustSequence = 1857338092;
    private const int JumpSequence = 1612669957;
    /// <summary>
    /// Bitmask that SuppressBoss ORs into the boss's BuffableFlagState and ReleaseBoss strips
    /// again.
    /// </summary>
    private const long AttackLocks = 18287165456L;
    /// <summary>
    /// Extra bits ORed onto the default stat change flags for every hit dealt by
    /// ApplyMechanicDamage.
    /// </summary>
    private const int MechanicDamageFlags = 262670;
    private const StatType HealthStat = 0;
    private const StatChangeReason MechanicReason = (StatChangeReason)1;
    private const MapCollisionFlags BlockingTiles = (MapCollisionFlags)1;
    private const BuffModificationTypes ForcedMovementFlag = (BuffModificationTypes)16L;

    private readonly ManualLogSource log;
    private readonly Entity heart;
    private readonly Entity room;
    /// <summary>
    /// Invoked reflectively as a static method with (heart, position, out value). floorRoom then
    /// reads the room Entity out of that out value.
    /// </summary>
    private readonly MethodInfo floorAt;
    private readonly PropertyInfo floorRoom;
    /// <summary>
    /// Serves as the jump landing point and as the height reference for InRoom, which rejects
    /// points more than 1.5 above or below it.
    /// </summary>
    private readonly float3 spawnPoint;

    private Stage stage;
    /// <summary>
    /// Set once the stillness guard has run. Later casts skip the jump and raise the guard where
    /// the boss stands.
    /// </summary>
    private bool used;
    /// <summary>
    /// Set when a mechanic starts with players present. The wipe and invalid-arena checks in Update
    /// run only after that.
    /// </summary>
    private bool hadPlayers;
    /// <summary>
    /// One timer shared by whichever stage is active: jump landing, guard end, execution warning,
    /// or a finale circle resolving.
    /// </summary>
    private double deadline;
    private double launchedAt;
    /// <summary>
    /// Throttles Idle ticks. The default branch of Update sets it 0.25 seconds ahead, so an idle
    /// boss is checked about four times a second.
    /// </summary>
    private double nextProbe;
    /// <summary>
    /// Marks are republished when now reaches this value. Zero makes the first hunt tick refresh
    /// them at once.
    /// </summary>
    private double refreshMarksAt;
    private float3 origin;
    private float3 center;
    private quaternion facing;
    /// <summary>
    /// Boss move speeds captured before suppression. ReleaseBoss writes them back and sets this
    /// field to null. While it is null, ReleaseBoss restores neither speeds nor attack locks.
    /// </summary>
    private AiMoveSpeeds? originalSpeeds;
    /// <summary>
    /// Current pose or movement animation. ReleaseBoss destroys it, whereas swing below survives
    /// ReleaseBoss and is destroyed only by EndMechanic or the next thrust.
    /// </summary>
    private Entity animation;
    private Entity hunted;
    /// <summary>
    /// Zero means no hunt dash is running. Any other value is the time the dash lands, and it also
    /// makes AttacksPaused true.
    /// </summary>
    private double dashEndsAt;
    private float3 dashFrom;
    private float3 dashTo;
    private Entity swing;
    /// <summary>
    /// Set when a new victim is chosen. The dash starts only on a tick where that victim is inside
    /// the arena.
    /// </summary>
    private bool dashPending;
    /// <summary>
    /// Rebuilt on every Update by ReadPlayers and holds only living, connected characters inside
    /// the room. Their positions are the ones read on that tick.
    /// </summary>
    private readonly List<(Entity Unit, Entity User, float3 Position)> players = new();
    private readonly Dictionary<Entity, float3> lastPositions = new();
    /// <summary>
    /// The set rejects a second mark for the same player, and huntOrder keeps the order in which
    /// players were marked.
    /// </summary>
    private readonly HashSet<Entity> marked = new();
    private readonly List<Entity> huntOrder = new();
    /// <summary>
    /// Signal entities keyed by player character. ClearSignals and the hunt code destroy them
    /// before they are dropped.
    /// </summary>
    private readonly Dictionary<Entity, Entity> prompts = new();
    private readonly Dictionary<Entity, Entity> markSignals = new();
    private readonly Dictionary<Entity, Entity> aegisSignals = new();
    /// <summary>
    /// Scratch list so entries of prompts can be removed after the loop over the dictionary ends,
    /// not during it.
    /// </summary>
    private readonly List<Entity> departed = new();
    /// <summary>
    /// Every character that took part since the last Cancel, including those who have left the
    /// room. AllParticipantsDead checks this set for a wipe.
    /// </summary>
    private readonly HashSet<Entity> attemptPlayers = new();
    /// <summary>
    /// Index into huntOrder of the current victim. Players before it are already defeated.
    /// </summary>
    private int nextHunt;
    private bool executionUsed;
    private Entity executionTarget;
    private Entity executionUser;
    private Entity executionMark;
    private Entity executionLane;
    private float3 executionOrigin;
    private float3 executionAnchor;
    private double executionEndsAt;
    /// <summary>
    /// Kept apart from executionTarget so BlocksExecutionInput can drop the input lock by itself
    /// while the rest of the execution state stays.
    /// </summary>
    private bool executionLocked;
    /// <summary>
    /// Players still waiting for an individual finale dash, in the order they were in the arena
    /// when the finale started.
    /// </summary>
    private readonly Queue<Entity> finaleOrder = new();
    private readonly List<Entity> finaleMarkers = new();
    /// <summary>
    /// Players already defeated by the current dash or group check, so nobody is killed twice.
    /// </summary>
    private readonly HashSet<Entity> finaleVictims = new();
    private bool finaleUsed;
    /// <summary>
    /// finaleGroupQueued means a group circle should follow the dashes, and finaleGroup means that
    /// circle is now showing.
    /// </summary>
    private bool finaleGroup;
    private bool finaleGroupQueued;
    private Entity finaleTarget;
    private float3 finaleSite;
    private float3 finaleOrigin;
    private float3 finaleDestination;
    /// <summary>
    /// Boss position on the previous dash tick. The lane checked for hits runs from here to the new
    /// position.
    /// </summary>
    private float3 finaleLastPoint;
    private double finaleDashStart;
    /// <summary>
    /// Non-zero while waiting to show the next circle. Once now reaches it, NextFinaleDash runs.
    /// </summary>
    private double finaleMarkAt;
    /// <summary>
    /// Highest phase entered so far. Because of the greater-than check in TryBeginPhaseCycle it
    /// only moves upward until Cancel resets it.
    /// </summary>
    private HealthPhase healthPhase;
    /// <summary>
    /// Cooldown before the next phase cast. Zero also marks the first cast of a phase, which for
    /// Execution starts with the jump.
    /// </summary>
    private double nextPhaseCastAt;

    public TristanEncounter(
        ManualLogSource log,
        Entity heart,
        Entity room,
        MethodInfo floorAt,
        PropertyInfo floorRoom,
        float3 spawnPoint)
    {
        this.log = log;
        this.heart = heart;
        this.room = room;
        this.floorAt = floorAt;
        this.floorRoom = floorRoom;
        this.spawnPoint = spawnPoint;
    }

    /// <summary>
    /// True while the boss must not attack: during every stage except Idle and Hunt, and during a
    /// hunt dash.
    /// </summary>
    internal bool AttacksPaused => stage is Stage.Jump or Stage.RaiseGuard or Stage.Guard
        or Stage.ExecutionJump or Stage.ExecutionWarning or Stage.Execution or Stage.Finale
        || dashEndsAt != 0;

    /// <summary>
    /// Advances the encounter for one tick. Returns false only when the boss entity no longer
    /// exists or is dead, after cancelling all state; every other path returns true. Boss validity
    /// is checked in order: existence, spawning, Health, death, Disabled. Only after that are
    /// players read and phases or stages advanced.
    /// </summary>
    internal bool Update(World world, Entity boss, double now, bool applyDamage)
    {
        EntityManager manager = world.EntityManager;
        if (!manager.Exists(boss))
        {
            Cancel(world, boss);
            return false;
        }
        // While the boss still carries SpawnTag only the execution stages are dropped, so a
        // running guard or hunt stays in place until the tag is gone.
        if (manager.HasComponent<SpawnTag>(boss))
        {
            if (stage is Stage.ExecutionWarning or Stage.Execution) Cancel(world, boss);
            return true;
        }
        if (!manager.TryGetComponentData(boss, out Health health))
        {
            if (stage is Stage.ExecutionWarning or Stage.Execution) Cancel(world, boss);
            return true;
        }
        // Dead bosses cancel everything, including the one-shot flags, before returning false.
        if (health.IsDead || health.Value <= 0)
        {
            Cancel(world, boss);
            return false;
        }
        if (manager.HasComponent<Disabled>(boss))
        {
            Cancel(world, boss);
            return true;
        }
        // Idle ticks before nextProbe return early without reading players. Stages that are
        // running always go on.
        if (stage == Stage.Idle && now < nextProbe) return true;

        ReadPlayers(manager);
        bool playersSeen = hadPlayers;
        // A wipe needs a prior attempt, nobody left in the room, and every tracked participant
        // dead or missing. Players who merely walk out do not count as a wipe.
        bool wiped = playersSeen && players.Count == 0 && AllParticipantsDead(manager);
        // Example: the boss regains full health and its aggro target is not an in-room player. The
        // attempt is reset even though players remain; an execution stage at full health triggers
        // the same reset.
        bool invalidArena = playersSeen && !wiped && health.Value >= health.MaxHealth.Value
            && (stage is Stage.ExecutionJump or Stage.ExecutionWarning or Stage.Execution
                || !HasArenaTarget(manager, boss));
        if (playersSeen && (wiped || invalidArena))
        {
            // Every participant died, or a full-health boss lost its arena target:
            // restore Tristan and allow a fresh attempt.
            if (wiped) RecoverBoss(manager, boss, health);
            Cancel(world, boss);
            log.LogInfo($"TRISTAN_TENTATIVA_REINICIADA chefe={boss}");
            return true;
        }
        if (playersSeen)
            foreach (var player in players) attemptPlayers.Add(player.Unit);

        // A phase cast that starts here consumes the tick, so the stage switch below runs from the
        // next tick.
        if (TryBeginPhaseCycle(world, boss, health, now)) return true;

        switch (stage)
        {
            case Stage.Jump:
            case Stage.RaiseGuard:
            case Stage.Guard:
                if (players.Count == 0)
                {
                    // A boss left mid-jump is put down where the jump lands.
                    if (stage == Stage.Jump) Place(manager, boss, center);
                    EndMechanic(manager, boss);
                    break;
                }
                // Re-applied every tick because other systems may restore speeds, locks or casts
                // between ticks.
                SuppressBoss(world, boss);
                if (stage == Stage.Jump) AdvanceJump(world, boss, now);
                else if (stage == Stage.RaiseGuard) { if (now >= deadline) BeginGuard(world, boss, now); }
                else if (now >= deadline) FinishGuard(manager, boss);
                else ObserveMovement(world, now);
                break;
            case Stage.Hunt:
                UpdateHunt(world, boss, now);
                break;
            case Stage.ExecutionJump:
                if (players.Count == 0) { Place(manager, boss, center); EndMechanic(manager, boss); break; }
                SuppressBoss(world, boss);
                AdvanceExecutionJump(world, boss, health, now);
                break;
            case Stage.ExecutionWarning:
                AdvanceExecutionWarning(world, boss, health, now);
                break;
            case Stage.Execution:
                UpdateExecution(world, boss, now, applyDamage);
                break;
            case Stage.Finale:
                UpdateFinale(world, boss, now, applyDamage);
                break;
            default:
                nextProbe = now + 0.25;
                break;
        }
        return true;
    }

    internal bool CanStart(Health health)
    {
        // Example: max health 1000 qualifies at 900 or below, since 900 <= 0.9 * 1000. A zero
        // maximum never qualifies, and neither does any cast once used is set.
        return !used && health.Value > 0 && health.MaxHealth.Value > 0
            && health.Value <= Threshold * health.MaxHealth.Value;
    }

    /// <summary>
    /// Moves the boss along the arc each tick. At the deadline it hands over to RaiseGuard, which
    /// snaps the boss to the exact center.
    /// </summary>
    internal void AdvanceJump(World world, Entity boss, double now)
    {
        if (now >= deadline) { RaiseGuard(world, boss, now); return; }
        Place(world.EntityManager, boss, JumpPoint(now));
    }
    /// <summary>
    /// Starts the stillness guard. The first call jumps to the arena center and fails if the spawn
    /// point is not walkable. Later calls raise the guard where the boss stands. Speeds are saved
    /// before anything changes. If any step throws, Cancel undoes the partial state and the
    /// exception is rethrown.
    /// </summary>
    internal bool Start(World world, Entity boss, float3 from, double now)
    {
        EntityManager manager = world.EntityManager;
        bool jump = !used;
        if (!manager.TryGetComponentData(boss, out AiMoveSpeeds speeds)) return false;
        if (jump && !TryCenter(world, out center)) return false;

        originalSpeeds = speeds;
        // Set before the try block, so a failure inside it is still undone by Cancel resetting
        // used.
        hadPlayers = used = true;
        try
        {
            AngelWave.InterruptNativeCast(world, boss);
            if (jump) BeginPhaseJump(world, boss, from, now, Stage.Jump);
            else
            {
                center = from;
                facing = manager.GetComponentData<Rotation>(boss).Value;
                RaiseGuard(world, boss, now);
            }
            SuppressBoss(world, boss);
            // players here is the list Update read on the same tick.
            foreach (var player in players)
            {
                attemptPlayers.Add(player.Unit);
                if (jump) Tell(manager, player.User, "Tristan se prepara para a guarda. Fique atento.");
            }
            log.LogInfo($"TRISTAN_FIQUE_IMOVEL chefe={boss} salto={jump} posicao={center} jogadores={players.Count}");
            return true;
        }
        catch
        {
            Cancel(world, boss);
            throw;
        }
    }

    /// <summary>
    /// Starts the 3-second warning. The pose is published for GuardPoseSeconds so it also covers
    /// the guard that follows.
    /// </summary>
    private void RaiseGuard(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        Place(manager, boss, center);
        TristanSignal.Destroy(manager, animation);
        animation = TristanSignal.CombatPose(world, boss, center, facing, GuardPoseSeconds);
        deadline = now + MarkWarningSeconds;
        stage = Stage.RaiseGuard;
        foreach (var player in players) Tell(manager, player.User, "Prepare-se: FIQUE IMÓVEL começa em 3 segundos.");
    }

    /// <summary>
    /// Opens the 4-second stillness window. Each player's current position becomes the baseline for
    /// movement checks, and stale prompts are cleared first.
    /// </summary>
    internal void BeginGuard(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        Place(manager, boss, center);
        ClearSignals(manager, prompts);
        lastPositions.Clear();
        deadline = now + GuardSeconds;
        stage = Stage.Guard;
        foreach (var player in players)
        {
            lastPositions[player.Unit] = player.Position;
            prompts[player.Unit] = TristanSignal.Publish(world, player.Unit, player.User, player.Position, TristanNotice.Guard);
            // The text says 4 seconds, matching GuardSeconds.
            Tell(manager, player.User, "FIQUE IMÓVEL por 4 segundos.");
        }
        log.LogInfo($"TRISTAN_GUARDA chefe={boss} duracao={GuardSeconds} jogadores={players.Count}");
    }

    /// <summary>
    /// Locks attacks, zeroes all four move speeds, clears any forced cast and interrupts a running
    /// cast. Each write happens only when the value differs, so calling it every tick is cheap.
    /// During the guard the boss is also pinned to center when it drifts more than 0.02 units,
    /// since 0.0004 is 0.02 squared.
    /// </summary>
    private void SuppressBoss(World world, Entity boss)
    {
        EntityManager manager = world.EntityManager;
        if (manager.TryGetComponentData(boss, out BuffableFlagState flags)
            && (flags.Value._Value & AttackLocks) != AttackLocks)
        {
            flags.Value._Value |= AttackLocks;
            manager.SetComponentData(boss, flags);
        }

        if (manager.TryGetComponentData(boss, out AiMoveSpeeds speeds)
            && (speeds.Run.Value != 0 || speeds.Walk.Value != 0
                || speeds.Circle.Value != 0 || speeds.Return.Value != 0))
        {
            speeds.Walk = speeds.Run = speeds.Circle = speeds.Return = new ModifiableFloat(0);
            manager.SetComponentData(boss, speeds);
        }

        // ForceCastGroup is reset only when set, and InterruptNativeCast runs only while a cast is
        // synced.
        if (manager.TryGetComponentData(boss, out AbilityBar_Shared bar)
            && (bar.ForceCastGroup.GuidHash != 0 || bar.SyncedIsCasting))
        {
            if (bar.ForceCastGroup.GuidHash != 0)
            {
                bar.ForceCastGroup = default;
                manager.SetComponentData(boss, bar);
            }
            if (bar.SyncedIsCasting) AngelWave.InterruptNativeCast(world, boss);
        }
        if ((stage == Stage.RaiseGuard || stage == Stage.Guard)
            && manager.TryGetComponentData(boss, out Translation position)
            && math.distancesq(position.Value.xz, center.xz) > 0.0004f)
            Place(manager, boss, center);
    }

    /// <summary>
    /// Called for each cast the boss starts. During the hunt a cast survives only if the boss's
    /// aggro target is the hunted player and that player is in the arena list; a boss without
    /// AggroConsumer is interrupted.
    /// </summary>
    internal void ObserveBossCast(World world, AbilityCastStartedEvent cast)
    {
        // While the mechanic pauses attacks every cast is interrupted; during the
        // hunt only casts aimed at the hunted player in the arena are allowed.
        if (AttacksPaused || (stage == Stage.Hunt
            && (!world.EntityManager.TryGetComponentData(cast.Character, out AggroConsumer aggro)
                || aggro.AggroTarget.GetEntityOnServer() != hunted
                || !players.Exists(player => player.Unit == hunted))))
            AngelWave.InterruptNativeCast(world, cast.Character);
    }

    /// <summary>
    /// Called when a player dodges. A living, connected player inside the room is marked once, and
    /// only while the guard window is open.
    /// </summary>
    internal void ObserveDodge(World world, Entity player, double now)
    {
        EntityManager manager = world.EntityManager;
        if (stage != Stage.Guard || now >= deadline || marked.Contains(player)
            || !IsAlive(manager, player) || !TryReadPlayerUser(manager, player, out Entity user)
            || !manager.TryGetComponentData(player, out Translation position) || !InRoom(position.Value))
            return;
        Mark(world, player, user, position.Value, "esquiva");
    }

    /// <summary>
    /// Runs on guard ticks. It publishes the prompt for players who entered after the guard began,
    /// marks those who walked on purpose since the last tick, and removes prompts and baselines for
    /// players no longer in the room.
    /// </summary>
    internal void ObserveMovement(World world, double now)
    {
        if (stage != Stage.Guard || now >= deadline) return;
        EntityManager manager = world.EntityManager;
        foreach (var entry in players)
        {
            Entity player = entry.Unit, user = entry.User;
            float3 position = entry.Position;
            if (!prompts.ContainsKey(player))
            {
                prompts[player] = TristanSignal.Publish(world, player, user, position, TristanNotice.Guard);
                Tell(manager, user, "FIQUE IMÓVEL por 4 segundos.");
            }
            if (lastPositions.TryGetValue(player, out float3 previous) && !marked.Contains(player)
                && manager.TryGetComponentData(player, out EntityInput input)
                && WalkedVoluntarily(manager, player, input.Movement, position.xz - previous.xz))
                Mark(world, player, user, position, "movimento");
            // Stored after the check so the next tick measures only this tick's displacement.
            lastPositions[player] = position;
        }
        departed.Clear();
        foreach (var prompt in prompts)
        {
            Entity unit = prompt.Key, signal = prompt.Value;
            if (!players.Exists(player => player.Unit == unit))
            {
                TristanSignal.Destroy(manager, signal);
                lastPositions.Remove(unit);
                departed.Add(unit);
            }
        }
        foreach (Entity player in departed) prompts.Remove(player);
    }

    /// <summary>
    /// Counts movement as voluntary only when the input vector is at least 0.1 long and the
    /// character moved at least 0.005 units, because 0.01 and 0.000025 are those values squared.
    /// Forced movement flags and any buff carrying Knockback also exclude the movement.
    /// </summary>
    internal static bool WalkedVoluntarily(EntityManager manager, Entity unit, float2 direction, float2 displacement)
    {
        if (math.lengthsq(direction) < 0.01f || math.lengthsq(displacement) < 0.000025f
            || manager.TryGetComponentData(unit, out BuffableFlagState flags)
            && flags.IsSet(ForcedMovementFlag))
            return false;
        if (manager.HasBuffer<BuffBuffer>(unit))
            foreach (BuffBuffer buff in manager.GetBuffer<BuffBuffer>(unit, true))
                if (manager.Exists(buff.Entity) && manager.HasComponent<Knockback>(buff.Entity))
                    return false;
        return true;
    }

    /// <summary>
    /// Marks a player once. The hunt order number shown in chat is the player's place in huntOrder,
    /// starting at 1.
    /// </summary>
    private void Mark(World world, Entity unit, Entity user, float3 position, string reason)
    {
        if (!marked.Add(unit)) return;
        huntOrder.Add(unit);
        markSignals[unit] = TristanSignal.Publish(world, unit, user, position, TristanNotice.Mark);
        aegisSignals[unit] = TristanSignal.MarkWithAegis(world, unit, position);
        Tell(world.EntityManager, user, $"Tristan marcou você. Posição na caçada: {huntOrder.Count}.");
        log.LogInfo($"TRISTAN_MARCADO jogador={unit} ordem={huntOrder.Count} motivo={reason}");
    }

    /// <summary>
    /// Ends the guard. Without marks the mechanic ends and combat resumes on an in-room player;
    /// otherwise the hunt starts at the first marked player with an immediate mark refresh.
    /// </summary>
    internal void FinishGuard(EntityManager manager, Entity boss)
    {
        foreach (var player in players) Tell(manager, player.User, "A guarda de Tristan terminou.");
        ClearSignals(manager, prompts);
        ReleaseBoss(manager, boss);
        if (huntOrder.Count == 0)
        {
            EndMechanic(manager, boss);
            ResumeCombat(manager, boss);
            log.LogInfo($"TRISTAN_GUARDA_SEM_MARCAS chefe={boss}");
            return;
        }
        stage = Stage.Hunt; nextHunt = 0; refreshMarksAt = 0;
    }

    /// <summary>
    /// Hunts marked players in the order they were marked. It skips those who are gone, lack Health
    /// or are dead, and ends the mechanic when all are skipped. A living victim outside the room
    /// stays current. Aggro is cleared and the dash waits until that player returns.
    /// </summary>
    internal void UpdateHunt(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        while (nextHunt < huntOrder.Count && IsDefeated(manager, huntOrder[nextHunt]))
        {
            Entity unit = huntOrder[nextHunt++];
            if (markSignals.Remove(unit, out Entity marker)) TristanSignal.Destroy(manager, marker);
            if (aegisSignals.Remove(unit, out Entity aegis)) TristanSignal.Destroy(manager, aegis);
        }
        if (nextHunt == huntOrder.Count)
        {
            EndMechanic(manager, boss);
            ResumeCombat(manager, boss);
            return;
        }

        Entity victim = huntOrder[nextHunt];
        bool inArena = players.Exists(player => player.Unit == victim);
        // Switching victims cancels a dash in flight for the previous one and restores the boss
        // before the new target is set.
        if (hunted != victim)
        {
            if (dashEndsAt != 0)
            {
                dashEndsAt = 0;
                ReleaseBoss(manager, boss);
            }
            AngelWave.InterruptNativeCast(world, boss);
            hunted = victim;
            dashPending = true;
            log.LogInfo($"TRISTAN_CACADA chefe={boss} alvo={victim} ordem={nextHunt + 1}");
        }
        if (inArena && dashPending)
        {
            dashPending = false;
            BeginHuntDash(world, boss, victim, now);
        }
        SetHuntTarget(manager, boss, inArena ? victim : Entity.Null);
        if (dashEndsAt != 0) AdvanceHuntDash(world, boss, victim, inArena, now);
        // Every 10 seconds the mark and aegis signals of marked players inside the room are
        // recreated at their current positions.
        if (now >= refreshMarksAt)
        {
            refreshMarksAt = now + 10;
            foreach (var player in players)
            {
                if (!marked.Contains(player.Unit)) continue;
                if (markSignals.Remove(player.Unit, out Entity marker)) TristanSignal.Destroy(manager, marker);
                markSignals[player.Unit] = TristanSignal.Publish(world, player.Unit, player.User, player.Position, TristanNotice.Mark);
                if (aegisSignals.Remove(player.Unit, out Entity aegis)) TristanSignal.Destroy(manager, aegis);
                aegisSignals[player.Unit] = TristanSignal.MarkWithAegis(world, player.Unit, player.Position);
            }
        }
    }

    /// <summary>
    /// Starts a short dash toward the victim. It lands 1.2 units from them at the first walkable
    /// side TryDashDestination finds, or stays in place when none is found. If a needed component
    /// is missing, nothing starts and dashEndsAt stays zero.
    /// </summary>
    private void BeginHuntDash(World world, Entity boss, Entity victim, double now)
    {
        EntityManager manager = world.EntityManager;
        if (!manager.TryGetComponentData(boss, out Translation bossPosition)
            || !manager.TryGetComponentData(victim, out Translation victimPosition)
            || !manager.TryGetComponentData(boss, out AiMoveSpeeds speeds)) return;
        dashFrom = bossPosition.Value;
        if (!TryDashDestination(world, dashFrom, victimPosition.Value, out dashTo))
            dashTo = dashFrom;
        originalSpeeds = speeds;
        dashEndsAt = now + HuntDashSeconds;
        quaternion aim = FacePoint(manager, boss, bossPosition.Value, victimPosition.Value);
        animation = TristanSignal.Animate(world, boss, dashFrom, aim, RollSequence, 0.35f);
        SuppressBoss(world, boss);
        log.LogInfo($"TRISTAN_CACADA_DASH chefe={boss} alvo={victim} origem={dashFrom} destino={dashTo}");
    }

    /// <summary>
    /// Interpolates the dash each tick and skips steps outside the room. Once dashEndsAt has
    /// passed, it restores the boss, recomputes the landing from the victim's current position and
    /// places the boss there. It then plays the thrust and deals half the victim's maximum health
    /// as damage.
    /// </summary>
    private void AdvanceHuntDash(World world, Entity boss, Entity victim, bool inArena, double now)
    {
        EntityManager manager = world.EntityManager;
        if (now < dashEndsAt)
        {
            SuppressBoss(world, boss);
            // Example: with 0.08 seconds left of 0.16, progress is 1 - 0.5 = 0.5, so the boss is
            // halfway between dashFrom and dashTo.
            float progress = (float)math.saturate(1 - (dashEndsAt - now) / HuntDashSeconds);
            float3 step = math.lerp(dashFrom, dashTo, progress);
            if (InRoom(step)) Place(manager, boss, step);
            return;
        }
        dashEndsAt = 0;
        ReleaseBoss(manager, boss);
        // A victim who died or lost the components during the dash takes no hit. The boss stays
        // wherever the last step put it.
        if (!IsAlive(manager, victim) || !manager.TryGetComponentData(victim, out Health health)
            || !manager.TryGetComponentData(victim, out Translation victimPosition)) return;
        if (inArena && TryDashDestination(world, dashFrom, victimPosition.Value, out float3 landing)) dashTo = landing;
        Place(manager, boss, dashTo);
        quaternion aim = FacePoint(manager, boss, dashTo, victimPosition.Value);
        TristanSignal.Destroy(manager, swing);
        swing = TristanSignal.Animate(world, boss, dashTo, aim, ThrustSequence, 1f);
        float damage = 0.5f * health.MaxHealth.Value;
        ApplyMechanicDamage(manager, boss, victim, damage);
        log.LogInfo($"TRISTAN_CACADA_ESTOCADA chefe={boss} alvo={victim} dano={damage}");
    }

    /// <summary>
    /// Raises a health stat change event with a negative delta, credited to the boss as the source.
    /// </summary>
    private static void ApplyMechanicDamage(EntityManager manager, Entity boss, Entity victim, float damage)
    {
        int flags = StatChangeEvent.CreateDefaultStatChangeFlags() | MechanicDamageFlags;
        StatChangeEvent.CreateStatChangeEvent(
            manager, HealthStat, victim, -damage, flags, MechanicReason, boss);
    }

    /// <summary>
    /// Turns the boss toward a point on the horizontal plane. When the target is within 0.1 units
    /// horizontally, it keeps the current rotation instead.
    /// </summary>
    private static quaternion FacePoint(EntityManager manager, Entity boss, float3 from, float3 toward)
    {
        float3 direction = new(toward.x - from.x, 0, toward.z - from.z);
        quaternion aim = math.lengthsq(direction) > 0.01f
            ? quaternion.LookRotationSafe(direction, new float3(0, 1, 0))
            : manager.GetComponentData<Rotation>(boss).Value;
        PaladinBeam.Face(manager, boss, aim);
        return aim;
    }

    /// <summary>
    /// Example: boss at x=0 and target at x=5 give backward = (-1, 0), so the first candidate is x
    /// = 3.8. The flanks follow, then x = 6.2 on the far side. If boss and target coincide,
    /// backward defaults to (1, 0).
    /// </summary>
    private bool TryDashDestination(World world, float3 from, float3 target, out float3 point)
    {
        // Try the near side of the marked player first, then both flanks, then the far side.
        float2 backward = math.normalizesafe(from.xz - target.xz, new float2(1, 0));
        float2 side = new(-backward.y, backward.x);
        foreach (float2 direction in new[] { backward, side, -side, -backward })
        {
            float3 candidate = target + new float3(direction.x, 0, direction.y) * 1.2f;
            // Each candidate must be inside the room and clear of blocking tiles within a 0.6
            // radius.
            if (Walkable(world, candidate, 0.6f))
            {
                point = candidate;
                return true;
            }
        }
        point = default;
        return false;
    }

    /// <summary>
    /// Passing Entity.Null clears the aggro target and empties the aggro buffer completely.
    /// </summary>
    private static void SetHuntTarget(EntityManager manager, Entity boss, Entity victim)
    {
        // Keep the boss's aggro locked on the hunted player only.
        if (manager.TryGetComponentData(boss, out AggroConsumer consumer)
            && consumer.AggroTarget.GetEntityOnServer() != victim)
        {
            consumer.AggroTarget = new NetworkedEntity(false, victim);
            consumer.AlertTarget = default;
            manager.SetComponentData(boss, consumer);
        }
        if (!manager.HasBuffer<AggroBuffer>(boss)) return;
        DynamicBuffer<AggroBuffer> buffer = manager.GetBuffer<AggroBuffer>(boss, false);
        // Iterates backward so RemoveAt does not shift entries not yet visited.
        for (int i = buffer.Length - 1; i >= 0; i--)
            if (buffer[i].Entity != victim) buffer.RemoveAt(i);
        if (victim == Entity.Null) return;
        if (buffer.Length == 0)
        {
            buffer.Add(new AggroBuffer
            {
                Entity = victim,
                IsPlayer = true,
                Weight = 10,
                ProximityValue = 10,
            });
            return;
        }
        // Keeps the surviving entry from expiring and raises its weight and proximity to at least
        // 10.
        AggroBuffer first = buffer[0];
        first.TaggedForRemovalTime = 0;
        first.Weight = math.max(first.Weight, 10);
        first.ProximityValue = math.max(first.ProximityValue, 10);
        buffer[0] = first;
    }

    /// <summary>
    /// Leaves aggro alone if it already points at an in-room player. Otherwise it targets the first
    /// living player in the list.
    /// </summary>
    private void ResumeCombat(EntityManager manager, Entity boss)
    {
        if (HasArenaTarget(manager, boss)) return;
        foreach (var player in players)
            if (IsAlive(manager, player.Unit)) { SetHuntTarget(manager, boss, player.Unit); break; }
    }

    /// <summary>
    /// Destroys the current animation, then restores saved speeds. Attack lock bits are removed
    /// except those that ReadBuffLocks still reports for the boss, so locks from real buffs stay
    /// set.
    /// </summary>
    private void ReleaseBoss(EntityManager manager, Entity boss)
    {
        TristanSignal.Destroy(manager, animation);
        animation = Entity.Null;
        if (originalSpeeds is not { } speeds || !manager.Exists(boss)) return;
        manager.SetComponentData(boss, speeds);
        if (manager.TryGetComponentData(boss, out BuffableFlagState flags))
        {
            flags.Value._Value = (flags.Value._Value & ~AttackLocks)
                | AngelWave.ReadBuffLocks(manager, boss, AttackLocks);
            manager.SetComponentData(boss, flags);
        }
        originalSpeeds = null;
    }

    /// <summary>
    /// Tears down every stage: execution, finale, guard prompts, marks, hunt order and dash. The
    /// boss returns to Idle. The one-shot flags, healthPhase and attemptPlayers are kept; only
    /// Cancel resets those.
    /// </summary>
    private void EndMechanic(EntityManager manager, Entity boss)
    {
        ClearExecution(manager);
        ClearFinale(manager);
        // The closing message goes out only when a guard prompt or hunt mark was active.
        if (prompts.Count > 0 || markSignals.Count > 0)
            foreach (var player in players) Tell(manager, player.User, "Tristan encerrou a caçada.");
        ReleaseBoss(manager, boss);
        dashEndsAt = 0;
        dashPending = false;
        TristanSignal.Destroy(manager, swing);
        swing = Entity.Null;
        ClearSignals(manager, prompts);
        ClearSignals(manager, markSignals);
        ClearSignals(manager, aegisSignals);
        marked.Clear();
        huntOrder.Clear();
        lastPositions.Clear();
        hunted = Entity.Null;
        stage = Stage.Idle;
    }

    /// <summary>
    /// Full reset for a new attempt: after EndMechanic every once-per-attempt flag, the phase and
    /// the participant set are cleared.
    /// </summary>
    internal void Cancel(World world, Entity boss)
    {
        EndMechanic(world.EntityManager, boss);
        used = executionUsed = finaleUsed = hadPlayers = false;
        healthPhase = HealthPhase.None;
        nextPhaseCastAt = 0;
        nextProbe = 0;
        originalSpeeds = null;
        attemptPlayers.Clear();
    }

    private bool AllParticipantsDead(EntityManager manager)
    {
        // No tracked participants means no wipe, so a fight nobody has joined is never reset by
        // this check.
        if (!hadPlayers || attemptPlayers.Count == 0) return false;
        foreach (var player in attemptPlayers)
            if (manager.Exists(player) && manager.TryGetComponentData(player, out Health health) && !health.IsDead)
                return false;
        return true;
    }

    private bool HasArenaTarget(EntityManager manager, Entity boss)
    {
        return manager.TryGetComponentData(boss, out AggroConsumer aggro)
            && players.Exists(player =>
                player.Unit == aggro.AggroTarget.GetEntityOnServer());
    }

    /// <summary>
    /// Heals the boss to full, also raising MaxRecoveryHealth, and clears its aggro. It moves the
    /// boss back to its spawn transform only if that point lies inside the room.
    /// </summary>
    private void RecoverBoss(EntityManager manager, Entity boss, Health health)
    {
        health.Value = health.MaxRecoveryHealth = health.MaxHealth.Value;
        manager.SetComponentData(boss, health);
        SetHuntTarget(manager, boss, Entity.Null);
        if (manager.TryGetComponentData(boss, out SpawnTransform spawn) && InRoom(spawn.Position))
            Place(manager, boss, spawn.Position);
    }

    private static void ClearSignals(EntityManager manager, Dictionary<Entity, Entity> signals)
    {
        foreach (Entity signal in signals.Values) TristanSignal.Destroy(manager, signal);
        signals.Clear();
    }

    private static bool IsAlive(EntityManager manager, Entity entity)
    {
        // Alive needs the entity, Health, IsDead unset and value above zero.
        return manager.Exists(entity) && manager.TryGetComponentData(entity, out Health health)
            && !health.IsDead && health.Value > 0;
    }

    private static bool IsDefeated(EntityManager manager, Entity entity)
    {
        // Defeated needs only a missing entity, missing Health or IsDead. A character at zero
        // health without IsDead is neither alive nor defeated, so the hunt keeps waiting on it.
        return !manager.Exists(entity) || !manager.TryGetComponentData(entity, out Health health) || health.IsDead;
    }

    private static void Tell(EntityManager manager, Entity user, string text)
    {
        // Messages to missing or disconnected users are dropped without error.
        if (!manager.Exists(user) || !manager.TryGetComponentData(user, out User player) || !player.IsConnected)
            return;
        FixedString512Bytes response = new(text);
        ServerChatUtils.SendSystemMessageToClient(manager, player, ref response);
    }

    /// <summary>
    /// Teleports an entity. It writes Translation and LastTranslation, zeroes Velocity and clears
    /// the path buffer so no leftover movement carries on from before the placement.
    /// </summary>
    private static void Place(EntityManager manager, Entity boss, float3 point)
    {
        manager.SetComponentData(boss, new Translation { Value = point });
        if (manager.HasComponent<LastTranslation>(boss))
            manager.SetComponentData(boss, new LastTranslation { Value = point });
        if (manager.HasComponent<Velocity>(boss)) manager.SetComponentData(boss, default(Velocity));
        if (manager.HasBuffer<ProjectM.Pathfinding.PathBuffer>(boss))
            manager.GetBuffer<ProjectM.Pathfinding.PathBuffer>(boss).Clear();
    }

    /// <summary>
    /// Builds the player list from every character with PlayerCharacter, Translation and Health. It
    /// keeps those alive, tied to a connected user who controls them, and inside the room. The
    /// temporary array and the query are disposed even if a read throws.
    /// </summary>
    private void ReadPlayers(EntityManager manager)
    {
        players.Clear();
        EntityQuery query = manager.CreateEntityQuery(
            ComponentType.ReadOnly<PlayerCharacter>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Health>());
        try
        {
            NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (Entity unit in entities)
                {
                    float3 position = manager.GetComponentData<Translation>(unit).Value;
                    if (IsAlive(manager, unit)
                        && TryReadPlayerUser(manager, unit, out Entity user)
                        && InRoom(position))
                        players.Add((unit, user, position));
                }
            }
            finally { entities.Dispose(); }
        }
        finally { query.Dispose(); }
    }

    internal static bool TryReadPlayerUser(EntityManager manager, Entity unit, out Entity userEntity)
    {
        userEntity = Entity.Null;
        // The user's LocalCharacter must be this unit, so stale characters that no longer belong
        // to their user are excluded.
        if (!manager.TryGetComponentData(unit, out PlayerCharacter pc)
            || !manager.Exists(pc.UserEntity)
            || !manager.TryGetComponentData(pc.UserEntity, out User user)
            || !user.IsConnected || user.LocalCharacter.GetEntityOnServer() != unit) return false;
        userEntity = pc.UserEntity;
        return true;
    }

    /// <summary>
    /// Rejects non-finite points and points more than 1.5 units above or below spawnPoint.
    /// Otherwise it asks the reflected floor lookup for the room at the point. The point counts
    /// only when the lookup returns true and the room read from the out argument is this arena's
    /// room.
    /// </summary>
    internal bool InRoom(float3 position)
    {
        if (!math.all(math.isfinite(position)) || math.abs(position.y - spawnPoint.y) > 1.5f) return false;
        var arguments = new object[] { heart, position, null! };
        // Reflection writes out parameters back into the arguments array, so arguments[2] holds
        // the value after Invoke.
        return floorAt.Invoke(null, arguments) is true && floorRoom.GetValue(arguments[2]) is Entity found && found == room;
    }

    /// <summary>
    /// The jump target is always spawnPoint. It is accepted only if a 0.55 radius circle there is
    /// free of blocking tiles.
    /// </summary>
    internal bool TryCenter(World world, out float3 point)
    {
        point = spawnPoint;
        return Walkable(world, point, 0.55f);
    }

    /// <summary>
    /// True when the point is inside the room, the tile world is available and a circle of the
    /// given radius touches no blocking tile at the point's height level.
    /// </summary>
    private bool Walkable(World world, float3 point, float radius)
    {
        if (!InRoom(point) || !AngelWave.TryGetRoomTiles(world, out TileWorld tiles)) return false;
        var line = TileCollisionHelper.CreateLinePolygon();
        try
        {
            var map = TileCollisionHelper.CreateMapData(line, tiles);
            float height = TileLayerUtility.GetHeightLevel(point.y);
            return !TileMapCollisionMath.CheckStaticCircle(ref map, point.xz, height, radius, BlockingTiles);
        }
        finally { line.Dispose(); }
    }

    internal bool IsExecutionTarget(Entity unit) => executionLocked && unit != Entity.Null && executionTarget == unit;

    /// <summary>
    /// Returns true while the execution target should be held: before executionEndsAt, target
    /// alive, and boss present, enabled, not spawning, alive and below full health. The first time
    /// any of these fails it drops executionLocked, so later calls return false at once.
    /// </summary>
    internal bool BlocksExecutionInput(EntityManager manager, Entity boss, Entity unit, double now)
    {
        if (!IsExecutionTarget(unit)) return false;
        if (now < executionEndsAt && IsAlive(manager, unit) && manager.Exists(boss)
            && !manager.HasComponent<Disabled>(boss) && !manager.HasComponent<SpawnTag>(boss)
            && manager.TryGetComponentData(boss, out Health bossHealth)
            && !bossHealth.IsDead && bossHealth.Value > 0 && bossHealth.Value < bossHealth.MaxHealth.Value)
            return true;
        executionLocked = false;
        return false;
    }

    internal bool CanExecute(Health health)
    {
        // Same shape as CanStart but at half health and gated by executionUsed.
        return !executionUsed && health.Value > 0 && health.MaxHealth.Value > 0
            && health.Value <= ExecutionHealth * health.MaxHealth.Value;
    }

    /// <summary>
    /// Starts the 3-second warning before an execution mark. Speeds are saved and the boss is
    /// suppressed, and the warning goes to everyone in the room. It fails without changing state
    /// when health, players or the boss position do not qualify.
    /// </summary>
    private bool StartExecutionWarning(World world, Entity boss, Health health, double now)
    {
        EntityManager manager = world.EntityManager;
        if (!CanExecute(health) || players.Count == 0
            || !manager.TryGetComponentData(boss, out Translation position) || !InRoom(position.Value)
            || !manager.TryGetComponentData(boss, out AiMoveSpeeds speeds)) return false;
        originalSpeeds = speeds; hadPlayers = true;
        stage = Stage.ExecutionWarning; deadline = now + MarkWarningSeconds;
        AngelWave.InterruptNativeCast(world, boss); SuppressBoss(world, boss);
        foreach (var player in players) { attemptPlayers.Add(player.Unit); Tell(manager, player.User, "EXECUÇÃO: Tristan vai marcar um jogador em 3 segundos."); }
        return true;
    }
    private void AdvanceExecutionWarning(World world, Entity boss, Health health, double now)
    {
        // If every player leaves, the warning does not wait for the deadline and tries to mark
        // someone at once. If no target can be marked, the mechanic ends.
        if (players.Count != 0 && now < deadline) { SuppressBoss(world, boss); return; }
        if (!TryStartExecution(world, boss, health, now))
        {
            EntityManager manager = world.EntityManager;
            EndMechanic(manager, boss);
            ResumeCombat(manager, boss);
        }
    }

    /// <summary>
    /// Marks one in-room player, picked at random, for execution. A running hunt is ended first.
    /// Boss and target are both interrupted and the target is pinned to their current spot. The
    /// boss then faces them and holds a pose while the mark and the lane between them are
    /// published.
    /// </summary>
    internal bool TryStartExecution(World world, Entity boss, Health health, double now)
    {
        EntityManager manager = world.EntityManager;
        if (!CanExecute(health) || players.Count == 0 || !manager.TryGetComponentData(boss, out Translation position)
            || !InRoom(position.Value)) return false;

        var target = players[System.Random.Shared.Next(players.Count)];
        if (stage == Stage.Hunt) EndMechanic(manager, boss);
        if (!manager.TryGetComponentData(boss, out AiMoveSpeeds speeds)) return false;
        executionUsed = hadPlayers = true;
        stage = Stage.Execution;
        executionEndsAt = now + ExecutionSeconds;
        // A prior ExecutionJump uses this field as its rollback speed. Keep
        // that original value; replacing it with the temporarily frozen
        // speeds would leave Tristan stopped after the execution resolves.
        originalSpeeds ??= speeds;
        executionTarget = target.Unit; executionUser = target.User;
        executionOrigin = position.Value; executionAnchor = target.Position; executionLocked = true;
        foreach (var player in players) attemptPlayers.Add(player.Unit);

        // Clear both casters before publishing the execution.
        AngelWave.InterruptNativeCast(world, boss);
        AngelWave.InterruptNativeCast(world, target.Unit);
        facing = FacePoint(manager, boss, executionOrigin, target.Position);
        SuppressBoss(world, boss);
        // Pin the marked player to the spot where the mark was placed.
        HoldExecutionTarget(manager);
        animation = TristanSignal.CombatPose(world, boss, executionOrigin, facing, ExecutionSeconds);
        executionMark = TristanSignal.MarkExecution(world, target.Unit, target.Position);
        executionLane = TristanSignal.PublishExecutionLane(world, executionOrigin, target.Position);
        foreach (var player in players)
            Tell(manager, player.User, player.Unit == target.Unit
                ? "Execução de Tristan! Você está marcado e precisa ser salvo em 4 segundos."
                : "Execução de Tristan! Fique entre ele e o jogador marcado para interromper o ataque.");
        log.LogInfo($"TRISTAN_EXECUCAO_MARCA chefe={boss} alvo={target.Unit} segundos={ExecutionSeconds}");
        return true;
    }

    /// <summary>
    /// Pulls the target back when they drift more than 0.002 units from the anchor (0.000004 is
    /// that value squared), and zeroes any velocity.
    /// </summary>
    private void HoldExecutionTarget(EntityManager manager)
    {
        if (manager.TryGetComponentData(executionTarget, out Translation anchored)
            && math.distancesq(anchored.Value, executionAnchor) > 0.000004f)
            Place(manager, executionTarget, executionAnchor);
        if (manager.TryGetComponentData(executionTarget, out Velocity velocity)
            && math.any(velocity.Value != float3.zero))
            manager.SetComponentData(executionTarget, default(Velocity));
    }

    /// <summary>
    /// Example: from (0,0,0), target (10,0,0), point (4,0,0.5). lengthSq is 100, progress is 40/100
    /// = 0.4, the closest lane point is (4,0), and the distance squared is 0.25. That is at most
    /// 0.7225, which is InterceptRadius 0.85 squared, so the point blocks. The endpoints (progress
    /// 0 or 1) never count, and nor does a lane shorter than 0.1.
    /// </summary>
    internal static bool InExecutionLane(float3 from, float3 target, float3 point)
    {
        float2 line = target.xz - from.xz;
        float lengthSq = math.lengthsq(line);
        if (lengthSq < 0.01f) return false;
        float progress = math.dot(point.xz - from.xz, line) / lengthSq;
        return progress > 0 && progress < 1 && math.abs(point.y - math.lerp(from.y, target.y, progress)) <= 1.3f
            && math.distancesq(point.xz, from.xz + progress * line) <= 0.7225f;
    }

    /// <summary>
    /// Each tick it ends the execution if the target died or left. It also ends it if any other
    /// living player stands in the lane between boss and anchor. Otherwise it keeps the boss at its
    /// origin and the target pinned until the timer runs out. Then it cleans up, plays the thrust
    /// and applies the damage.
    /// </summary>
    internal void UpdateExecution(World world, Entity boss, double now, bool applyDamage)
    {
        EntityManager manager = world.EntityManager;
        if (!IsAlive(manager, executionTarget) || !players.Exists(player => player.Unit == executionTarget))
        {
            EndMechanic(manager, boss); ResumeCombat(manager, boss); return;
        }
        SuppressBoss(world, boss);
        if (manager.TryGetComponentData(boss, out Translation bossPosition)
            && math.distancesq(executionOrigin, bossPosition.Value) > 0.0004f)
            Place(manager, boss, executionOrigin);

        foreach (var player in players)
        {
            if (player.Unit == executionTarget || !IsAlive(manager, player.Unit)
                || !InExecutionLane(executionOrigin, executionAnchor, player.Position)) continue;
            EndMechanic(manager, boss); ResumeCombat(manager, boss);
            foreach (var other in players) Tell(manager, other.User, "A execução do Tristan foi interceptada.");
            log.LogInfo($"TRISTAN_EXECUCAO_INTERCEPTADA chefe={boss} jogador={player.Unit}");
            return;
        }
        if (now < executionEndsAt)
        {
            if (executionLocked) HoldExecutionTarget(manager);
            return;
        }
        Entity victim = executionTarget;
        // EndMechanic runs before the thrust is created, so the new swing outlives this cleanup
        // until the next teardown.
        EndMechanic(manager, boss); ResumeCombat(manager, boss);
        swing = TristanSignal.Animate(world, boss, executionOrigin, facing, ThrustSequence, 1f);
        if (applyDamage) ApplyMechanicDamage(manager, boss, victim, ExecutionDamage);
        log.LogInfo($"TRISTAN_EXECUCAO_RESOLVIDA chefe={boss} alvo={victim} dano={(applyDamage ? ExecutionDamage : 0)}");
    }

    /// <summary>
    /// Does nothing when no execution is recorded. Otherwise it releases the lock, destroys the
    /// mark and lane, and tells the former target the mark has ended.
    /// </summary>
    private void ClearExecution(EntityManager manager)
    {
        if (executionTarget == Entity.Null) return;
        executionLocked = false;
        Entity user = executionUser, mark = executionMark, lane = executionLane;
        executionTarget = executionUser = executionMark = Entity.Null;
        executionEndsAt = 0; executionLane = Entity.Null;
        TristanSignal.Destroy(manager, mark);
        TristanSignal.Destroy(manager, lane);
        Tell(manager, user, "A marca de execução do Tristan terminou.");
    }

    internal bool CanStartFinale(Health health)
    {
        return !finaleUsed && health.Value > 0 && health.MaxHealth.Value > 0
            && health.Value <= FinaleHealth * health.MaxHealth.Value;
    }

    /// <summary>
    /// A coin flip decides whether a group circle follows the individual dashes.
    /// </summary>
    private bool TryStartFinale(World world, Entity boss, Health health, double now)
    {
        return CanStartFinale(health)
            && StartFinale(world, boss, now, System.Random.Shared.Next(2) == 0);
    }

    /// <summary>
    /// Starts the finale. Every player in the room at this moment is queued for an individual dash
    /// in list order, a running hunt is ended, and the boss is suppressed with its speeds saved. It
    /// then schedules the first circle warning.
    /// </summary>
    internal bool StartFinale(World world, Entity boss, double now, bool groupAfterDashes)
    {
        EntityManager manager = world.EntityManager;
        if (finaleUsed || players.Count == 0 || !manager.TryGetComponentData(boss, out Translation position)
            || !InRoom(position.Value) || !manager.HasComponent<AiMoveSpeeds>(boss)) return false;
        if (stage == Stage.Hunt) EndMechanic(manager, boss);
        hadPlayers = finaleUsed = true;
        finaleGroupQueued = groupAfterDashes;
        stage = Stage.Finale;
        originalSpeeds = manager.GetComponentData<AiMoveSpeeds>(boss);
        AngelWave.InterruptNativeCast(world, boss);
        SuppressBoss(world, boss);
        foreach (var player in players)
        {
            attemptPlayers.Add(player.Unit);
            finaleOrder.Enqueue(player.Unit);
        }
        WarnNextFinaleDash(world, boss, now);
        log.LogInfo($"TRISTAN_FINAL_30 chefe={boss} grupo_sorteado={groupAfterDashes} jogadores={players.Count}");
        return true;
    }

    /// <summary>
    /// Clears the markers, animation, dash and victims of the previous step. If players remain
    /// queued it schedules the next circle 3 seconds ahead; otherwise it goes straight on to the
    /// group circle or the finish.
    /// </summary>
    private void WarnNextFinaleDash(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        RemoveFinaleMarkers(manager);
        TristanSignal.Destroy(manager, animation);
        animation = Entity.Null;
        finaleDashStart = 0;
        finaleTarget = Entity.Null;
        finaleVictims.Clear();
        if (finaleOrder.Count == 0)
        {
            NextFinaleDash(world, boss, now);
            return;
        }
        finaleMarkAt = now + MarkWarningSeconds;
        foreach (var player in players) Tell(manager, player.User, "DASH DE TRISTAN: o próximo círculo azul aparece em 3 segundos.");
    }

    /// <summary>
    /// Takes queued players in order and skips those dead or out of the room. It shows a blue
    /// circle near the first valid one. If that circle cannot be placed, the loop stops and the
    /// remaining queue is not tried. The optional group circle comes next, and the finale ends when
    /// neither can be shown.
    /// </summary>
    private void NextFinaleDash(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        finaleMarkAt = 0;
        while (finaleOrder.TryDequeue(out Entity target))
        {
            int playerIndex = players.FindIndex(player => player.Unit == target);
            if (!IsAlive(manager, target) || playerIndex < 0) continue;
            if (manager.TryGetComponentData(boss, out Translation bossPosition)
                && ShowFinaleCircle(world, players[playerIndex].Position, bossPosition.Value, IndividualRadius, IndividualWarning, now))
            {
                finaleTarget = target;
                foreach (var player in players)
                    Tell(manager, player.User, player.Unit == target
                        ? "CÍRCULO INDIVIDUAL: fique sozinho no círculo azul em 4 segundos."
                        : "CÍRCULO INDIVIDUAL: deixe o círculo azul livre para o alvo e saia do caminho de Tristan.");
                return;
            }
            break;
        }
        if (finaleGroupQueued && players.Exists(player => IsAlive(manager, player.Unit)) && manager.TryGetComponentData(boss, out Translation center)
            && ShowFinaleCircle(world, center.Value, center.Value, GroupRadius, GroupWarning, now))
        {
            finaleGroupQueued = false; finaleGroup = true;
            foreach (var player in players) Tell(manager, player.User, "CÍRCULO COLETIVO: pelo menos 2 jogadores no círculo verde em 6 segundos.");
            return;
        }
        FinishFinale(manager, boss);
    }

    /// <summary>
    /// Tries up to 33 spots starting from a random one of 16 directions, 22.5 degrees apart. The
    /// first 16 lie radius + 2 from the point and the next 16 radius + 4; the last is the point
    /// itself. Spots within 2 units of the boss, or not walkable for the full radius, are rejected.
    /// For the group circle the point is the boss position, so that last try is always rejected.
    /// </summary>
    private bool ShowFinaleCircle(World world, float3 near, float3 bossPosition, float radius, float delay, double now)
    {
        int start = System.Random.Shared.Next(16);
        for (int attempt = 0; attempt < 33; attempt++)
        {
            float angle = (start + attempt) * (MathF.PI / 8f);
            float3 direction = new(MathF.Cos(angle), 0f, MathF.Sin(angle));
            float distance = attempt < 16 ? radius + 2f : attempt < 32 ? radius + 4f : 0f;
            float3 candidate = near + direction * distance;
            if (math.distancesq(bossPosition.xz, candidate.xz) < 4f || !Walkable(world, candidate, radius)) continue;
            finaleSite = candidate;
            Entity signal = TristanSignal.PublishFinaleCircle(world, candidate, radius == GroupRadius);
            // If the signal cannot be published, the search stops with failure rather than trying
            // another spot.
            if (signal == Entity.Null) return false;
            finaleMarkers.Add(signal);
            deadline = now + delay;
            return true;
        }
        log.LogWarning($"TRISTAN_FINAL_SEM_CIRCULO origem={near} raio={radius}");
        return false;
    }

    internal static bool InFinaleCircle(float3 point, float3 site, float radius)
    {
        // Accepts points within 1.3 units vertically and within the radius horizontally.
        return math.abs(point.y - site.y) <= 1.3f && math.distancesq(point.xz, site.xz) <= radius * radius;
    }

    /// <summary>
    /// Distance from the point to the segment, with progress clamped to the ends. A zero-length
    /// segment is guarded by the 0.0001 floor, so it then measures from the start.
    /// </summary>
    internal static bool InFinaleDash(float3 point, float3 from, float3 to)
    {
        float2 line = to.xz - from.xz;
        float progress = math.saturate(math.dot(point.xz - from.xz, line) / math.max(0.0001f, math.lengthsq(line)));
        return math.abs(point.y - math.lerp(from.y, to.y, progress)) <= 1.3f
            && math.distancesq(point.xz, from.xz + line * progress) <= DashRadius * DashRadius;
    }

    /// <summary>
    /// Runs the finale each tick. It ends when the room is empty. It waits out a circle warning, or
    /// resolves the group circle at its deadline. A dash in flight sweeps its lane and moves the
    /// boss. At the circle deadline it judges the individual circle and starts the dash to the
    /// target.
    /// </summary>
    internal void UpdateFinale(World world, Entity boss, double now, bool applyDamage)
    {
        EntityManager manager = world.EntityManager;
        if (players.Count == 0)
        {
            FinishFinale(manager, boss);
            return;
        }
        SuppressBoss(world, boss);
        if (finaleMarkAt != 0)
        {
            if (now >= finaleMarkAt) NextFinaleDash(world, boss, now);
            return;
        }
        if (finaleGroup)
        {
            if (now < deadline) return;
            int inside = 0;
            // Only living players inside the green circle are counted; with fewer than two, every
            // player in the room is defeated.
            foreach (var player in players) if (IsAlive(manager, player.Unit) && InFinaleCircle(player.Position, finaleSite, GroupRadius)) inside++;
            foreach (var player in players)
            {
                Tell(manager, player.User, inside >= 2 ? "O grupo conteve o ataque de Tristan." : "O círculo precisava de pelo menos 2 jogadores!");
                if (inside < 2) DefeatFinalePlayer(world, boss, player.Unit, applyDamage);
            }
            log.LogInfo($"TRISTAN_FINAL_GRUPO dentro={inside} atingidos={finaleVictims.Count}");
            FinishFinale(manager, boss);
            return;
        }
        if (finaleDashStart != 0)
        {
            // The lane swept this tick runs from the previous step to the new one, so players
            // between ticks are still hit even on a fast dash.
            float progress = (float)math.saturate((now - finaleDashStart) / HuntDashSeconds);
            float3 step = math.lerp(finaleOrigin, finaleDestination, progress);
            foreach (var player in players)
                if (player.Unit != finaleTarget && InFinaleDash(player.Position, finaleLastPoint, step))
                    DefeatFinalePlayer(world, boss, player.Unit, applyDamage);
            if (InRoom(step)) Place(manager, boss, step);
            finaleLastPoint = step;
            if (progress >= 1)
            {
                log.LogInfo($"TRISTAN_FINAL_DASH alvo={finaleTarget} atingidos={finaleVictims.Count}");
                WarnNextFinaleDash(world, boss, now);
            }
            return;
        }
        // A target who died or left the room skips straight to the next warning, with no dash.
        int playerIndex = players.FindIndex(player => player.Unit == finaleTarget);
        if (playerIndex < 0 || !IsAlive(manager, finaleTarget))
        {
            WarnNextFinaleDash(world, boss, now);
            return;
        }
        if (now < deadline) return;
        if (!manager.TryGetComponentData(boss, out Translation bossPosition))
        {
            FinishFinale(manager, boss);
            return;
        }
        float3 destination = players[playerIndex].Position;
        int onSite = 0;
        foreach (var player in players)
            if (IsAlive(manager, player.Unit) && InFinaleCircle(player.Position, finaleSite, IndividualRadius)) onSite++;
        // The target survives only when exactly one living player is in the blue circle and that
        // player is the target. When two or more stand there, every player in the circle is
        // defeated, the target included.
        if (onSite != 1 || !InFinaleCircle(destination, finaleSite, IndividualRadius)) DefeatFinalePlayer(world, boss, finaleTarget, applyDamage);
        if (onSite > 1)
            foreach (var player in players)
                if (InFinaleCircle(player.Position, finaleSite, IndividualRadius)) DefeatFinalePlayer(world, boss, player.Unit, applyDamage);
        // The dash goes from the boss's current spot to where the target stands now, not to the
        // circle center.
        finaleOrigin = finaleLastPoint = bossPosition.Value;
        finaleDestination = destination;
        quaternion aim = FacePoint(manager, boss, finaleOrigin, finaleDestination);
        animation = TristanSignal.Animate(world, boss, finaleOrigin, aim, RollSequence, 0.35f);
        finaleDashStart = now;
        RemoveFinaleMarkers(manager);
    }

    /// <summary>
    /// Kills a living player at most once per step, through finaleVictims. With applyDamage off the
    /// player is still recorded, so counts in the logs stay accurate.
    /// </summary>
    private void DefeatFinalePlayer(World world, Entity boss, Entity player, bool applyDamage)
    {
        EntityManager manager = world.EntityManager;
        if (IsAlive(manager, player) && finaleVictims.Add(player) && applyDamage)
            StatChangeUtility.KillEntity(manager, player, boss, world.Time.ElapsedTime, MechanicReason, true);
    }

    private void FinishFinale(EntityManager manager, Entity boss)
    {
        EndMechanic(manager, boss);
        ResumeCombat(manager, boss);
    }

    private void RemoveFinaleMarkers(EntityManager manager)
    {
        foreach (Entity marker in finaleMarkers) TristanSignal.Destroy(manager, marker);
        finaleMarkers.Clear();
    }

    private void ClearFinale(EntityManager manager)
    {
        RemoveFinaleMarkers(manager);
        finaleOrder.Clear(); finaleVictims.Clear();
        finaleTarget = Entity.Null; finaleDashStart = 0; finaleMarkAt = 0; finaleGroup = finaleGroupQueued = false;
    }

    /// <summary>
    /// Maps current health to the deepest phase reached. Example: 40% of max is at or below 50% but
    /// above 30%, so it gives Execution. Entering a higher phase tears down the running stage.
    /// Casts then repeat on a cooldown (10, 12 or 15 seconds) while the boss is Idle or hunting
    /// inside the room and players are present.
    /// </summary>
    internal bool TryBeginPhaseCycle(World world, Entity boss, Health health, double now)
    {
        if (!(health.MaxHealth.Value > 0)) return false;
        float maximum = health.MaxHealth.Value;
        HealthPhase next =
            health.Value <= FinaleHealth * maximum ? HealthPhase.Finale :
            health.Value <= ExecutionHealth * maximum ? HealthPhase.Execution :
            health.Value <= Threshold * maximum ? HealthPhase.Stillness :
            HealthPhase.None;
        EntityManager manager = world.EntityManager;
        if (next > healthPhase)
        {
            // A threshold must be a clean cycle: release the running stage and
            // clean its own entities before the next phase starts.
            if (stage is Stage.Jump or Stage.ExecutionJump) Place(manager, boss, center);
            if (stage != Stage.Idle) EndMechanic(manager, boss);
            healthPhase = next; nextPhaseCastAt = 0;
            log.LogInfo($"TRISTAN_FASE chefe={boss} fase={healthPhase} vida={health.Value / maximum:P0}");
        }
        if (healthPhase == HealthPhase.None || now < nextPhaseCastAt || players.Count == 0
            || stage is not (Stage.Idle or Stage.Hunt)
            || !manager.TryGetComponentData(boss, out Translation position) || !InRoom(position.Value))
            return false;
        bool cast; double cooldown;
        switch (healthPhase)
        {
            case HealthPhase.Stillness:
                if (stage == Stage.Hunt) EndMechanic(manager, boss);
                // After the first guard, used is true, so later casts skip the health check and
                // Start raises the guard in place.
                cast = (used || CanStart(health)) && Start(world, boss, position.Value, now); cooldown = 10; break;
            case HealthPhase.Execution:
                // The first cast of the phase jumps to center and then warns. Later casts warn
                // where the boss stands.
                cast = nextPhaseCastAt == 0 ? StartExecutionJump(world, boss, position.Value, now)
                    : RepeatExecution(world, boss, health, now);
                cooldown = 12; break;
            default:
                // Clearing finaleUsed lets the finale repeat on every cooldown instead of once.
                finaleUsed = false; cast = TryStartFinale(world, boss, health, now); cooldown = 15; break;
        }
        if (cast) nextPhaseCastAt = now + cooldown;
        return cast;
    }

    /// <summary>
    /// Clears the once-only flag so each cooldown can mark a new execution target.
    /// </summary>
    private bool RepeatExecution(World world, Entity boss, Health health, double now)
    {
        executionUsed = false;
        return StartExecutionWarning(world, boss, health, now);
    }

    /// <summary>
    /// Jumps to the arena center before the first execution. It fails without changes if the center
    /// is not walkable or the boss lacks move speeds.
    /// </summary>
    private bool StartExecutionJump(World world, Entity boss, float3 from, double now)
    {
        EntityManager manager = world.EntityManager;
        if (!TryCenter(world, out center) || !manager.TryGetComponentData(boss, out AiMoveSpeeds speeds)) return false;
        originalSpeeds = speeds; hadPlayers = true;
        foreach (var player in players) attemptPlayers.Add(player.Unit);

        AngelWave.InterruptNativeCast(world, boss);
        BeginPhaseJump(world, boss, from, now, Stage.ExecutionJump);
        SuppressBoss(world, boss);
        log.LogInfo($"TRISTAN_EXECUCAO_SALTO chefe={boss} origem={from} centro={center}");
        return true;
    }

    /// <summary>
    /// Follows the arc until the deadline. It then lands at center, restores the boss and starts
    /// the execution warning from Idle.
    /// </summary>
    private void AdvanceExecutionJump(World world, Entity boss, Health health, double now)
    {
        EntityManager manager = world.EntityManager;
        if (now < deadline) { Place(manager, boss, JumpPoint(now)); return; }
        Place(manager, boss, center);
        ReleaseBoss(manager, boss);
        stage = Stage.Idle;
        RepeatExecution(world, boss, health, now);
    }

    /// <summary>
    /// Records arc start, time and deadline, turns the boss toward the center and plays the jump
    /// animation from the start point.
    /// </summary>
    private void BeginPhaseJump(World world, Entity boss, float3 from, double now, Stage jump)
    {
        origin = from;
        facing = FacePoint(world.EntityManager, boss, from, center);
        launchedAt = now;
        deadline = now + JumpSeconds;
        stage = jump;
        animation = TristanSignal.Animate(world, boss, from, facing, JumpSequence, 1.3000001f);
    }

    private float3 JumpPoint(double now)
    {
        float progress = (float)math.saturate((now - launchedAt) / JumpSeconds);
        float3 point = math.lerp(origin, center, progress);
        // Parabolic lift added to the straight path. It peaks at progress 0.5 with 4 * 0.5 * 0.5 *
        // 1.7 = 1.7 units and is zero at both ends.
        point.y += 4f * progress * (1f - progress) * 1.7f;
        return point;
    }

    /// <summary>
    /// The numeric order matters because TryBeginPhaseCycle compares phases with greater-than.
    /// </summary>
    private enum HealthPhase
    {
        None = 0,
        Stillness = 1,
        Execution = 2,
        Finale = 3,
    }

    private enum Stage
    {
        Idle = 0,
        Jump = 1,
        RaiseGuard = 2,
        Guard = 3,
        Hunt = 4,
        ExecutionJump = 5,
        ExecutionWarning = 6,
        Execution = 7,
        Finale = 8,
    }
}
