/*
 * Runs one boss encounter, driven by Update once per tick with the boss entity and the current
 * time. ReadPlayers first rebuilds the list of living, connected players standing in the room.
 * Update then hands the tick to one mechanic in a fixed priority: wipe or death handling, sword
 * rain, the sentence deadline, relay, the two-pass stripe sweep, seals, and the final mechanics
 * queued every 5% of health from 40%. The sweep arms spear warnings one stripe at a time and
 * damages players on each confirmed stripe when it lands. Pausing stores the boss's move speeds
 * and lock bits so ResumeAttacks can restore them, and a wipe, or every participant dying, resets
 * the attempt and heals the boss.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Scripting;
using ProjectM.Network;
using ProjectM.Physics;
using ProjectM.Pathfinding;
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

/// <summary>
/// O Anjo varre a sala em faixas, de um lado ao oposto, em duas passagens. Lanças marcam
/// as posições atuais e explodem após um aviso. Quando o combate começa, a sala fica lacrada
/// para quem não participava até que todos os participantes morram.
/// </summary>
internal sealed class AngelWave
{
    /// <summary>
    /// The three mechanics drawn at random for each health threshold; Update starts the queued one,
    /// or else the next ones in this order modulo FinalMechanicCount.
    /// </summary>
    private enum FinalMechanic
    {
        Judgment,
        Seals,
        Relay
    }

    /// <summary>
    /// One row of the sweep: Warnings runs parallel to Centers with the same length, and Delay is
    /// the seconds from arming the row to its impact.
    /// </summary>
    private sealed record Stripe(float3[] Centers, Entity[] Warnings, float Delay)
    {
        /// <summary>
        /// Set once every warning of the stripe passes IsWarningReady; a stripe that is still
        /// unconfirmed at ImpactAt deals no damage.
        /// </summary>
        internal bool Confirmed;
        /// <summary>
        /// Set by ArmWarnings to the arming time plus Delay; UpdateJudgment resolves the stripe
        /// once now reaches it.
        /// </summary>
        internal double ImpactAt;
    }

    private readonly ManualLogSource log;
    private readonly Entity heart;
    private readonly Entity room;
    /// <summary>
    /// Invoked by reflection as a static method taking (heart, position, out tile); its declaring
    /// type also supplies the static "All" tile enumeration used by TryPlan and TryFindExit.
    /// </summary>
    private readonly MethodInfo? floorAt;
    /// <summary>
    /// Reads the room entity from a tile object; its declaring type also supplies the "Position"
    /// property read from each tile.
    /// </summary>
    private readonly PropertyInfo? floorRoom;
    internal const int BossPrefab = -1737346940;
    private const int FallenAngelTransition = -1934189109;
    private const int InCombatBuff = 1420967901;
    internal const int SpearPrefab = -602633418;
    /// <summary>
    /// Must match the spear prefab's circle collider to within 0.01 or TrySpawn refuses the prefab;
    /// it is also the hit radius in ApplyHits and the clearance circle in TryFindCenter.
    /// </summary>
    private const float Radius = 1.5f;
    private const int JudgmentPassCount = 2;
    private const double JudgmentInterval = 7d;
    private const double JudgmentWindup = 1d;
    private const float TileSize = 5f;
    /// <summary>
    /// 5 / 3 ≈ 1.667 units, so TryPlan turns each floor tile into a 3×3 block of cells spaced one
    /// Grid apart.
    /// </summary>
    private const float Grid = TileSize / 3f;
    private const float JudgmentSpeed = 0.85f;
    /// <summary>
    /// Every stripe's Delay. With StripInterval below, stripe index 2 is armed 0.706 s after its
    /// pass begins and lands at 0.706 + 2.353 = 3.059 s.
    /// </summary>
    private const float FirstImpact = 2.352941f;
    private const float StripInterval = 0.3529412f;

    /// <summary>
    /// Gap after a finished pass before the next one, and the probe delay after the wave, a seal
    /// round or a relay ends.
    /// </summary>
    private const float Pause = 0.85f;
    private static readonly SequenceGUID HolySpearAnimation = new(873426184);
    /// <summary>
    /// The sweep only starts once current health is at most 95% of max health.
    /// </summary>
    private const float HealthThreshold = 0.95f;
    private const float Damage = 650f;
    /// <summary>
    /// Thresholds run 40, 35, … 5; QueueFinalMechanics stops once the value reaches 0, so eight are
    /// queued in one attempt.
    /// </summary>
    private const int FirstFinalThreshold = 40;
    private const int FinalThresholdStep = 5;
    private const int FinalMechanicCount = 3;
    /// <summary>
    /// Bit mask forced into BuffableFlagState while the boss is paused, and cleared again by
    /// RestoreAttackFlags.
    /// </summary>
    private const long JudgmentLocks = 18287165456L;
    /// <summary>
    /// Mask bits the boss held on its own before pausing, excluding bits some live buff was
    /// demanding at that moment.
    /// </summary>
    private long originalJudgmentLocks;
    /// <summary>
    /// Entity.Null when nothing is paused; AttacksPaused and ResumeAttacks both key off this.
    /// </summary>
    private Entity pausedBoss = Entity.Null;
    private AiMoveSpeeds? originalMoveSpeeds;
    /// <summary>
    /// Point that HoldPosition pins the boss to while paused.
    /// </summary>
    private float3 judgmentCenter;
    private readonly AngelSwordRain swordRain;
    /// <summary>
    /// After one exception from the sword rain, it stays off until ResetAttempt.
    /// </summary>
    private bool swordRainFailed;
    /// <summary>
    /// Stripes of the pass in progress; null between passes and when no sweep runs.
    /// </summary>
    private Stripe[]? stripes;
    /// <summary>
    /// Rows planned for the whole two-pass sweep; non-null means a sweep is running or waiting for
    /// its next pass.
    /// </summary>
    private float3[][]? sweepRows;
    private quaternion sweepRotation;
    private quaternion passRotation;
    private Entity spear;
    /// <summary>
    /// Index of the next stripe to arm; stripes below it are armed and stripes from nextStripe up
    /// to it are waiting to land, so nextStripe never exceeds nextWarning.
    /// </summary>
    private int nextWarning;
    private double nextWarningAt;
    private int pass;
    private int nextStripe;
    /// <summary>
    /// Throttle for starting mechanics; most start attempts push it one second ahead.
    /// </summary>
    private double nextProbe;
    /// <summary>
    /// Sweep cooldown, measured from the sweep's start rather than its end.
    /// </summary>
    private double nextJudgmentAt;
    private double nextPassAt;
    private Entity judgmentAnimation;
    /// <summary>
    /// Keeps the no-space warning to one log line per attempt.
    /// </summary>
    private bool reported;
    /// <summary>
    /// Copied from the spear prefab's damage event by TrySpawn, then set to a fixed Holy value.
    /// </summary>
    private DealDamageParameters damage;
    /// <summary>
    /// Rebuilt every tick by ReadPlayers and narrowed by EnforceRoomAdmission once the room closes.
    /// </summary>
    private readonly List<(Entity, float3)> players;
    /// <summary>
    /// Players present when the room closed; dead or missing entities are dropped each tick, and an
    /// empty set ends the attempt.
    /// </summary>
    private readonly HashSet<Entity> participants;
    /// <summary>
    /// Last position seen outside the room for each player; ReturnOutside moves rejected players
    /// back there.
    /// </summary>
    private readonly Dictionary<Entity, float3> lastOutside;
    /// <summary>
    /// Earliest time each rejected player may receive the entry message again.
    /// </summary>
    private readonly Dictionary<Entity, double> entryMessageAt;
    private readonly List<Entity> rejectedPlayers;
    private bool roomClosed;
    private readonly AngelSeals seals;
    private readonly AngelRelay relay;
    private readonly AngelSentence sentence;
    /// <summary>
    /// Becomes true after the first full two-pass sweep; seals, relay, final mechanics and the
    /// sentence-first branch only run after it.
    /// </summary>
    private bool waveFinished;
    private readonly Queue<(int Threshold, FinalMechanic Mechanic)> finalQueue;
    private int nextFinalThreshold;
    /// <summary>
    /// True while a seal round started from the final queue is running; that round then takes over
    /// the tick until seals report Finished.
    /// </summary>
    private bool finalSealActive;
    /// <summary>
    /// Time at which ReengageCombat runs; 0 means nothing is scheduled.
    /// </summary>
    private double resumeCombatAt;

    public AngelWave(ManualLogSource log, Entity heart, Entity room, MethodInfo floorAt, PropertyInfo floorRoom)
    {
        this.log = log;
        this.heart = heart;
        this.room = room;
        this.floorAt = floorAt;
        this.floorRoom = floorRoom;
        swordRain = new AngelSwordRain(log);
        players = [];
        participants = [];
        lastOutside = [];
        entryMessageAt = [];
        rejectedPlayers = [];
        seals = new(log);
        relay = new(log);
        sentence = new(log);
        finalQueue = [];
        // The threshold queue starts empty with 40% as the first mark.
        nextFinalThreshold = FirstFinalThreshold;
    }

    internal bool AttacksPaused => pausedBoss != Entity.Null;

    /// <summary>
    /// Remove a única transição NativeFakeTrigger da segunda forma, sem alterar HP, tronco,
    /// cast, persistência, marcador nem recompensas.
    /// </summary>
    internal static bool DisableFallenAngelTransition(EntityManager manager, Entity boss)
    {
        if (!manager.TryGetComponentData(boss, out Script_ApplyBuffUnderHealthThreshold_DataServer transition) ||
            transition.NewBuffEntity.GuidHash != FallenAngelTransition)
        {
            // A missing component or a different transition buff leaves the boss untouched.
            return false;
        }

        // Marks the threshold as already met and moves its factor to -1, below any reachable
        // health fraction.
        transition.ThresholdMet = true;
        transition.HealthFactor = -1f;
        manager.SetComponentData(boss, transition);
        // Esta flag não é um scheduler separado: em dano não letal, ProjectM troca imediatamente
        // para o Anjo Decaído e reinicia seu movimento. A morte deve terminar intacta.
        if (manager.TryGetComponentData(boss, out Immortal immortal) && immortal.IsImmortal)
        {
            immortal.IsImmortal = false;
            manager.SetComponentData(boss, immortal);
        }
        return true;
    }

    /// <summary>A restrição da investida é transitória, mas seu fim acontece antes de um novo estado.</summary>
    internal void ExpireSentenceRestraint(EntityManager manager, double now) =>
        sentence.ExpireRestraint(manager, now);

    /// <summary>
    /// Devolve true enquanto o wrapper deve continuar desligado para nossos próprios buffs.
    /// </summary>
    internal bool Update(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        // Captured before Resolve runs, so the check below can tell that a pending wipe was
        // resolved during this very tick.
        bool wipePending = seals.Wipe.IsPending;
        // Resolve runs before the existence check, so a pending wipe is still resolved on the tick
        // the boss dies or disappears.
        var wipeResolved = seals.Wipe.Resolve(world, boss, now);
        if (!manager.Exists(boss) ||
            manager.TryGetComponentData(boss, out Health health) && health.IsDead)
        {
            swordRain.Reset(manager);
            Cancel(manager);
            seals.Cancel(manager);
            relay.Cancel(manager);
            sentence.Cancel(manager);
            return !wipeResolved;
        }
        if (wipePending && wipeResolved)
        {
            ResetAfterWipe(manager, boss);
            return true;
        }
        // While the boss is spawning or disabled, active effects are cleared and a running sweep
        // is interrupted, which also pushes the next probe one second ahead.
        if (manager.HasComponent<SpawnTag>(boss) || manager.HasComponent<Disabled>(boss))
        {
            swordRain.ClearWave(manager);
            StopSentence(manager);
            if (sweepRows is not null) InterruptJudgment(manager, now);
            return true;
        }

        // Must run before any mechanic, since all of them read players, participants and
        // roomClosed.
        ReadPlayers(world, boss, now);

        // All participants have died or left. The attempt is reset unless the seals wipe is still
        // pending; that path resets through the wipe check above instead.
        if (roomClosed && participants.Count == 0)
        {
            if (!seals.Wipe.IsPending) ResetAfterWipe(manager, boss);
            return true;
        }

        // Gatilho por porcentagem do máximo de ESTA tentativa (nunca valor absoluto).
        if (!swordRainFailed && manager.TryGetComponentData(boss, out Health rainHealth) &&
            rainHealth.Value > 0f && manager.TryGetComponentData(boss, out Translation swordOrigin))
        {
            try
            {
                // The planner callback passes the boss position as both origin and target, so the
                // axis difference is 0, which is not below 0, side stays +1 and rows run from the
                // low-coordinate edge upward.
                swordRain.Update(world, boss, rainHealth, players, now, () =>
                    TryPlan(swordOrigin.Value, swordOrigin.Value, out var swordRows, out _) ? swordRows : [], InRoom);
            }
            catch (Exception error)
            {
                // Any exception turns the sword rain off for the rest of the attempt instead of
                // failing the whole tick.
                swordRainFailed = true;
                swordRain.Reset(manager);
                log.LogWarning($"ANJO_CHUVA_ESPADAS erro={error.Message}");
            }
        }

        // Once the sentence deadline is reached, it owns the tick and no other mechanic runs.
        if (sentence.ReachedDeadline(now))
        {
            UpdateSentence(world, boss, now);
            return true;
        }
        if (resumeCombatAt != 0d && now >= resumeCombatAt)
        {
            resumeCombatAt = 0d;
            ReengageCombat(manager, boss);
        }
        // Runs every tick, even during other mechanics, so a large drop queues several marks at
        // once: at 28% of max with the next mark at 40, it queues 40, 35 and 30 and leaves 25 as
        // the next mark.
        if (manager.TryGetComponentData(boss, out Health queuedThresholdHealth))
            QueueFinalMechanics(queuedThresholdHealth);

        // While the relay runs, the boss is kept locked and pinned and nothing else is updated.
        if (relay.IsActive)
        {
            KeepAttacksPaused(world, boss);
            HoldPosition(manager, boss);
            UpdateRelay(world, boss, now);
            return true;
        }
        if (AttacksPaused) {
            KeepAttacksPaused(world, boss);
            HoldPosition(manager, boss);
        }
        // UpdateJudgment returns true whenever a sweep is running or waiting between passes, which
        // blocks every mechanic below.
        if (UpdateJudgment(world, boss, now)) return true;

        if (finalSealActive)
        {
            // A final seal round takes over the tick: it updates while active, otherwise it
            // retries the start once seals are ready, players remain and the boss is in the room.
            if (seals.IsActive) seals.Update(world, boss, players, now);
            else if (seals.ReadyForRound(now) && players.Count != 0 &&
                manager.TryGetComponentData(boss, out Translation sealOrigin) && InRoom(sealOrigin.Value) &&
                TryPlan(sealOrigin.Value, players[0].Item2, out var sealRows, out var sealRotation))
                seals.TryStart(world, sealRows, sealRotation, players, now);
            if (seals.Finished) { finalSealActive = false; nextProbe = now + Pause; }
            return true;
        }
        // Regular seals after the wave, when seals ask for an update; starting them stops the
        // sentence first.
        if (waveFinished && (seals.IsActive || now >= nextProbe) && seals.NeedsUpdate(manager, boss, now))
        {
            if (!seals.IsActive && players.Count != 0 &&
                manager.TryGetComponentData(boss, out Translation sealOrigin) && InRoom(sealOrigin.Value) &&
                TryPlan(sealOrigin.Value, players[0].Item2, out var sealRows, out var sealRotation))
            {
                StopSentence(manager);
                seals.TryStart(world, sealRows, sealRotation, players, now);
                nextProbe = now + 1d;
            }
            else if (seals.IsActive) seals.Update(world, boss, players, now);
        }
        // Relay start attempts repeat once per second while CanStart holds, even if planning
        // fails.
        if (waveFinished && !seals.IsActive && !seals.Wipe.IsPending && now >= nextProbe &&
            manager.TryGetComponentData(boss, out Health relayHealth) && relay.CanStart(relayHealth))
        {
            nextProbe = now + 1d;
            if (players.Count != 0 && manager.TryGetComponentData(boss, out Translation relayOrigin) &&
                InRoom(relayOrigin.Value) && TryPlan(relayOrigin.Value, players[0].Item2, out var relayRows, out var relayRotation))
                StartRelay(world, boss, relayRows, relayRotation, now);
            return true;
        }
        if (waveFinished && !seals.IsActive && !seals.Wipe.IsPending && now >= nextProbe &&
            finalQueue.TryPeek(out var queuedFinalMechanic))
        {
            // A queued sweep waits for the sweep cooldown without consuming the probe delay.
            if (queuedFinalMechanic.Mechanic == FinalMechanic.Judgment && now < nextJudgmentAt) return true;
            nextProbe = now + 1d;
            // A channeling sentence is stopped, and the start is retried on a later tick rather
            // than now.
            if (sentence.IsChanneling)
            {
                StopSentence(manager);
                return true;
            }
            if (players.Count != 0 && manager.TryGetComponentData(boss, out Translation finalOrigin) &&
                InRoom(finalOrigin.Value) &&
                TryPlan(finalOrigin.Value, players[0].Item2, out var finalRows, out var finalRotation))
            {
                // Tries the queued mechanic first, then the others in order: a queued Seals tries
                // Seals, then Relay, then Judgment. The entry is dequeued only when one starts;
                // otherwise it stays queued and is retried a second later.
                for (int checkedMechanic = 0; checkedMechanic < FinalMechanicCount; checkedMechanic++)
                {
                    var mechanic = (FinalMechanic)(((int)queuedFinalMechanic.Mechanic + checkedMechanic) % FinalMechanicCount);
                    if (!StartFinalMechanic(world, boss, finalRows, finalRotation, now, mechanic)) continue;
                    finalQueue.Dequeue();
                    log.LogInfo($"ANJO_FASE_FINAL chefe={boss} marco={queuedFinalMechanic.Threshold}% mecanica={mechanic} fila={finalQueue.Count}");
                    break;
                }
            }
            return true;
        }

        // Gate for a new sweep: players present, probe and cooldown elapsed, no seal series or
        // pending wipe, health above 0 and at most 95% of max, and boss in the room. When the gate
        // fails, the sentence still updates unless seals block it.
        if (players.Count == 0 || now < nextProbe || now < nextJudgmentAt || seals.InSeries ||
            seals.Wipe.IsPending ||
            !manager.TryGetComponentData(boss, out Health currentHealth) || !(currentHealth.Value > 0f) ||
            !(currentHealth.MaxHealth.Value > 0f) ||
            currentHealth.Value > HealthThreshold * currentHealth.MaxHealth.Value ||
            !manager.TryGetComponentData(boss, out Translation position) || !InRoom(position.Value))
        {
            if (!seals.InSeries && !seals.Wipe.IsPending) UpdateSentence(world, boss, now);
            return true;
        }
        // After the first wave, the sentence has priority; a new sweep only starts on a tick where
        // it neither was nor became active.
        if (waveFinished)
        {
            bool previouslyActive = sentence.IsActive;
            UpdateSentence(world, boss, now);
            if (previouslyActive || sentence.IsActive) return true;
        }

        nextProbe = now + 1d;
        // Aims at the in-room player nearest the boss; the sweep then starts from the side
        // opposite that player.
        var target = players[0].Item2;
        foreach (var (_, candidate) in players)
            if (math.distancesq(candidate, position.Value) < math.distancesq(target, position.Value)) target = candidate;

        if (!TryPlan(position.Value, target, out var centers, out var rotation))
        {
            // Logged once until ResetAttempt, while retries continue every second.
            if (!reported)
                log.LogWarning($"ANJO_ONDA_SEM_ESPACO chefe={boss} motivo=faixas_e_saida_fora_da_sala");
            reported = true;
            return true;
        }

        StartJudgment(world, boss, centers, rotation, now);
        return true;
    }

    private bool UpdateJudgment(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        var current = stripes;
        // A pass is in progress.
        if (current is not null)
        {
            // With no valid players left, the sweep is abandoned, warnings are destroyed and the
            // boss is resumed.
            if (players.Count == 0)
            {
                InterruptJudgment(manager, now);
                return true;
            }
            // Arms at most one new stripe per call, spaced StripInterval apart.
            ArmWarnings(manager, now);
            // Armed stripes are rechecked every tick until they confirm, because a freshly
            // instantiated warning may still carry SpawnTag.
            for (int index = nextStripe; index < nextWarning; index++)
                if (!current[index].Confirmed) current[index].Confirmed = Confirm(manager, current[index]);
            // At most one stripe lands per tick, strictly in arming order.
            if (nextStripe < nextWarning && now >= current[nextStripe].ImpactAt)
            {
                // Uma faixa cujo aviso não foi confirmado não causa dano.
                var stripe = current[nextStripe];
                int hits = stripe.Confirmed ? ApplyHits(manager, boss, stripe.Centers) : 0;
                if (hits > 0 || !stripe.Confirmed)
                    log.LogInfo($"ANJO_ONDA_IMPACTO chefe={boss} passagem={pass + 1}/{JudgmentPassCount} faixa={nextStripe + 1}/{current.Length} avisos_confirmados={stripe.Confirmed} jogadores={hits}");
                // End of a pass: the animation is removed and the next pass waits Pause; after the
                // second pass the sweep is over and the later mechanics are unlocked.
                if (++nextStripe == current.Length)
                {
                    stripes = null;
                    ClearJudgmentAnimation(manager);
                    nextPassAt = now + Pause;
                    if (++pass == JudgmentPassCount)
                    {
                        sweepRows = null;
                        nextProbe = now + Pause;
                        waveFinished = true;
                    }
                }
            }
            return true;
        }

        // Between passes: wait for nextPassAt, then spawn the next pass or abort if it cannot
        // start.
        var rows = sweepRows;
        if (rows is null) return false;
        if (now < nextPassAt) return true;
        if (players.Count == 0 || !BeginPass(world, boss, rows, sweepRotation, now))
            InterruptJudgment(manager, now);
        return true;
    }

    /// <summary>
    /// Usado quando nenhum jogador válido resta ou a passagem não pôde começar.
    /// </summary>
    private void InterruptJudgment(EntityManager manager, double now)
    {
        Cancel(manager);
        nextProbe = now + 1d;
    }

    private void QueueFinalMechanics(Health health)
    {
        if (health.IsDead || health.Value <= 0f || health.MaxHealth.Value <= 0f) return;
        // Loops so every crossed mark is queued; the comparison is against the mark's share of max
        // health, e.g. 35% of 10000 = 3500.
        while (nextFinalThreshold > 0 && health.Value <= health.MaxHealth.Value * (nextFinalThreshold / 100f))
        {
            // Each mark gets a mechanic drawn uniformly from the three.
            finalQueue.Enqueue((nextFinalThreshold, (FinalMechanic)System.Random.Shared.Next(FinalMechanicCount)));
            nextFinalThreshold -= FinalThresholdStep;
        }
    }

    private void UpdateRelay(World world, Entity boss, double now)
    {
        try
        {
            // The finally block runs even if the relay throws, so the boss is never left paused
            // once the relay stops.
            relay.Update(world, boss, players, seals.Wipe, now);
        }
        finally
        {
            if (!relay.IsActive)
            {
                // A completed relay restores only buff-driven lock bits and schedules reengagement
                // 0.2 s later; an aborted one also restores the boss's original bits.
                ResumeAttacks(world.EntityManager, keepOriginalLocks: !relay.Completed);
                if (relay.Completed) resumeCombatAt = now + JudgmentWindup * 0.2;
                nextProbe = now + Pause;
            }
        }
    }

    private void UpdateSentence(World world, Entity boss, double now)
    {
        // Throttled by the sentence itself; no state changes happen on skipped ticks.
        if (!sentence.ShouldUpdate(now)) return;

        var manager = world.EntityManager;
        var wasChanneling = sentence.IsChanneling;
        bool wipe = false;
        try
        {
            wipe = sentence.Update(world, boss, players, InRoom, now);
        }
        finally
        {
            // Reacts to channel transitions: stopping resumes attacks and, unless it ended in a
            // wipe, reengages 0.2 s later; starting pauses the boss at its current position.
            if (wasChanneling && !sentence.IsChanneling)
            {
                ResumeAttacks(manager, keepOriginalLocks: false);
                if (!wipe) resumeCombatAt = now + JudgmentWindup * 0.2;
            }
            else if (!wasChanneling && sentence.IsChanneling)
            {
                bool pausedForSentence = false;
                try
                {
                    pausedForSentence = manager.TryGetComponentData(boss, out Translation sentencePosition) &&
                        PauseAttacks(world, boss, sentencePosition.Value);
                }
                finally
                {
                    // If the boss could not be paused, the sentence is cancelled so it never
                    // channels on a boss that can still move.
                    if (!pausedForSentence) sentence.Cancel(manager);
                }
            }
        }
        // A wipe reported by the sentence resets the attempt after its pause has been undone.
        if (wipe) ResetAfterWipe(manager, boss);
    }

    private void StopSentence(EntityManager manager)
    {
        bool wasChanneling = sentence.IsChanneling;
        sentence.Cancel(manager);
        // Attacks are only resumed when the sentence was channeling, since only a channel pauses
        // the boss.
        if (wasChanneling) ResumeAttacks(manager, keepOriginalLocks: false);
    }

    private bool StartFinalMechanic(World world, Entity boss, float3[][] rows, quaternion facing, double now,
        FinalMechanic mechanic)
    {
        switch (mechanic)
        {
            case FinalMechanic.Judgment:
                return StartJudgment(world, boss, rows, facing, now);
            // Seals from the final queue reset their own attempt before starting, and they count
            // as started only if they became active.
            case FinalMechanic.Seals:
                StopSentence(world.EntityManager);
                seals.ResetAttempt(world.EntityManager);
                seals.TryStart(world, rows, facing, players, now);
                finalSealActive = seals.IsActive;
                return finalSealActive;
            case FinalMechanic.Relay:
                return StartRelay(world, boss, rows, facing, now);
            default:
                return false;
        }
    }

    private bool StartRelay(World world, Entity boss, float3[][] rows, quaternion facing, double now)
    {
        // If the sentence was channeling, the relay does not start on this tick; the caller
        // retries later.
        bool wasChanneling = sentence.IsChanneling;
        StopSentence(world.EntityManager);
        // The boss is pinned at the collision-free point nearest the middle of the planned rows
        // before the relay starts.
        if (wasChanneling || !TryFindCenter(world, rows, out var center) || !PauseAttacks(world, boss, center))
            return false;
        try
        {
            return relay.TryStart(world, boss, center, facing, InRoom, players, now);
        }
        finally
        {
            // If the relay did not start, or it threw, the pause is undone with the original lock
            // bits.
            if (!relay.IsActive) ResumeAttacks(world.EntityManager);
        }
    }

    /// <summary>
    /// Inicia o juízo animado: instancia a sequência da lança sagrada presa ao Anjo e agenda
    /// as passagens. A recarga de sete segundos vale a partir do início do juízo.
    /// </summary>
    private bool StartJudgment(World world, Entity boss, float3[][] rows, quaternion facing, double now)
    {
        EntityManager manager = world.EntityManager;
        // Refuses while another sweep exists or during the 7 s cooldown; the final-queue loop then
        // falls through to the next mechanic.
        if (sweepRows is not null || now < nextJudgmentAt) return false;
        var mapper = world.GetExistingSystemManaged<ServerScriptMapper>();
        if (mapper is null ||!manager.TryGetComponentData(boss, out Translation origin)) return false;
        Entity sequence = mapper.GetServerGameManager()._NetworkedSequence;
        // Requires a networked sequence template carrying SpawnSequenceForEntity; the instance is
        // copied from it and aimed at the boss.
        if (!manager.Exists(sequence) || !manager.HasComponent<SpawnSequenceForEntity>(sequence)) return false;
        StopSentence(manager);
        judgmentAnimation = manager.Instantiate(sequence);
        manager.SetComponentData(judgmentAnimation, new SpawnSequenceForEntity
        {
            SequenceGuid = HolySpearAnimation,
            Target = new NetworkedEntity(false, boss),
            Scale = 1f
        });
        manager.SetComponentData(judgmentAnimation, origin);
        if (manager.TryGetComponentData(boss, out Rotation pose))
            manager.SetComponentData(judgmentAnimation, pose);
        // The first pass starts one second later in UpdateJudgment, and the cooldown counts from
        // this moment.
        pass = 0;
        sweepRows = rows;
        sweepRotation = facing;
        nextPassAt = now + JudgmentWindup;
        nextJudgmentAt = now + JudgmentInterval;
        log.LogInfo($"ANJO_ONDA_PREPARACAO chefe={boss} aviso={JudgmentWindup}s intervalo={JudgmentInterval}s");
        return true;
    }

    /// <summary>
    /// Para o rito animado, mas preserva a recarga de sete segundos.
    /// </summary>
    private void ClearJudgmentAnimation(EntityManager manager)
    {
        if (manager.Exists(judgmentAnimation))
            DestroyUtility.CreateDestroyEvent(manager, judgmentAnimation, DestroyReason.Default, DestroyDebugReason.None);
        // Cleared even when the entity is already gone, so later calls are no-ops.
        judgmentAnimation = Entity.Null;
    }

    /// <summary>
    /// Enraíza o Anjo no centro dado. Parar o movimento não basta: os flags de bloqueio
    /// interrompem casting/movimento. Também esvazia rotas pendentes para nenhum PathBuffer
    /// reabrir a caminhada no quadro seguinte.
    /// </summary>
    private bool PauseAttacks(World world, Entity boss, float3 center)
    {
        EntityManager manager = world.EntityManager;
        if (world.GetExistingSystemManaged<ServerScriptMapper>() is null ||
            !manager.TryGetComponentData(boss, out BuffableFlagState flags) ||
            !manager.TryGetComponentData(boss, out AiMoveSpeeds moveSpeeds))
        {
            return false;
        }
        // Keeps only mask bits the boss holds that no live buff demands, so restoring later does
        // not reinstate a bit whose buff has since ended.
        originalJudgmentLocks =
            flags.Value._Value & JudgmentLocks & ~AngelWave.ReadBuffLocks(manager, boss, JudgmentLocks);
        try
        {
            // Pause state is written before any change so the catch block's ResumeAttacks can undo
            // partial work.
            pausedBoss = boss;
            judgmentCenter = center;
            originalMoveSpeeds = moveSpeeds;
            if (manager.HasBuffer<PathBuffer>(boss)) manager.GetBuffer<PathBuffer>(boss, false).Clear();
            KeepAttacksPaused(world, boss);
            EndOffensiveChannels(manager, boss);
            HoldPosition(manager, boss);
            log.LogInfo($"ANJO_ATAQUES_PAUSADOS chefe={boss} centro={center}");
            return true;
        }
        catch
        {
            ResumeAttacks(manager);
            throw;
        }
    }

    private void HoldPosition(EntityManager manager, Entity boss)
    {
        // Zeroes the four AI speeds and writes only when one of them is non-zero.
        if (manager.TryGetComponentData(boss, out AiMoveSpeeds moveSpeeds) &&
            (moveSpeeds.Walk.Value != 0f || moveSpeeds.Run.Value != 0f ||
            moveSpeeds.Circle.Value != 0f || moveSpeeds.Return.Value != 0f))
        {
            moveSpeeds.Walk = moveSpeeds.Run = moveSpeeds.Circle = moveSpeeds.Return = new(0f);
            manager.SetComponentData(boss, moveSpeeds);
        }
        if (manager.TryGetComponentData(boss, out Translation position))
        {
            // A height gap above 0.75 counts as another floor, so the boss is moved to the
            // center's height as well; otherwise its own height is kept.
            bool sameFloor = math.abs(position.Value.y - judgmentCenter.y) <= 0.75f;
            // 0.0004 is 0.02 squared, so any horizontal drift beyond 0.02 units snaps the boss
            // back.
            if (!sameFloor || math.distancesq(position.Value.xz, judgmentCenter.xz) > 0.0004f)
            {
                float3 target = new(judgmentCenter.x, sameFloor ? position.Value.y : judgmentCenter.y, judgmentCenter.z);
                manager.SetComponentData(boss, new Translation { Value = target });
                // LastTranslation is written too, so the snap does not leave a stale previous
                // position.
                if (manager.HasComponent<LastTranslation>(boss)) manager.SetComponentData(boss, new LastTranslation { Value = target });
            }
        }
        if (manager.TryGetComponentData(boss, out Velocity velocity) && math.any(velocity.Value != float3.zero))
            manager.SetComponentData(boss, default(Velocity));
    }

    /// <summary>
    /// Reaplica as travas do juízo, limpa qualquer cast forçado pendente e interrompe um
    /// cast já em andamento.
    /// </summary>
    private void KeepAttacksPaused(World world, Entity boss)
    {
        EntityManager manager = world.EntityManager;
        // Writes the flags only when some lock bit is missing, avoiding a write every tick.
        if (manager.TryGetComponentData(boss, out BuffableFlagState flags) &&
            (flags.Value._Value & JudgmentLocks) != JudgmentLocks)
        {
            flags.Value._Value |= JudgmentLocks;
            manager.SetComponentData(boss, flags);
        }
        if (manager.TryGetComponentData(boss, out AbilityBar_Shared abilityBar))
        {
            // Clears a pending forced cast so it cannot fire while the boss is paused.
            if (abilityBar.ForceCastGroup.GuidHash != 0)
            {
                abilityBar.ForceCastGroup = default;
                manager.SetComponentData(boss, abilityBar);
            }
            if (abilityBar.SyncedIsCasting) InterruptNativeCast(world, boss);
        }
    }

    /// <summary>
    /// Usa a interrupção de cast nativa do servidor.
    /// </summary>
    internal static void InterruptNativeCast(World world, Entity boss)
    {
        // Does nothing when the server script mapper is missing.
        world.GetExistingSystemManaged<ServerScriptMapper>()?.GetServerGameManager().InterruptCast(boss);
    }

    /// <summary>
    /// Encerra os buffs ofensivos de postura do chefe.
    /// </summary>
    private static void EndOffensiveChannels(EntityManager manager, Entity boss)
    {
        if (!manager.HasBuffer<BuffBuffer>(boss)) return;
        // Buffs are collected first because creating destroy events is a structural change that
        // would invalidate the buffer being iterated.
        var toEnd = new List<Entity>();
        foreach (var buff in manager.GetBuffer<BuffBuffer>(boss, true))
        {
            int hash = buff.PrefabGuid.GuidHash;
            bool offensive = hash is -1414846289 or -1063438490 or 1392777264;
            if (offensive && manager.Exists(buff.Entity)) toEnd.Add(buff.Entity);
        }
        foreach (var buff in toEnd)
            DestroyUtility.CreateDestroyEvent(manager, buff, DestroyReason.Default, DestroyDebugReason.None);
    }

    /// <summary>Restaura apenas os movimentos guardados por <see cref="AngelWave.PauseAttacks"/>.</summary>
    private void ResumeAttacks(EntityManager manager, bool keepOriginalLocks = true)
    {
        // Restores only the four speeds that HoldPosition zeroes, leaving other AiMoveSpeeds
        // fields as they are now.
        if (originalMoveSpeeds is { } speeds && manager.Exists(pausedBoss) &&
            manager.TryGetComponentData(pausedBoss, out AiMoveSpeeds currentSpeeds))
        {
            currentSpeeds.Walk = speeds.Walk;
            currentSpeeds.Run = speeds.Run;
            currentSpeeds.Circle = speeds.Circle;
            currentSpeeds.Return = speeds.Return;
            manager.SetComponentData(pausedBoss, currentSpeeds);
        }

        // When nothing is paused, the speeds are null and pausedBoss is Entity.Null, so only these
        // fields and the log check run.
        originalMoveSpeeds = null;
        RestoreAttackFlags(manager, pausedBoss, keepOriginalLocks ? originalJudgmentLocks : 0L);
        if (pausedBoss != Entity.Null) log.LogInfo($"ANJO_ATAQUES_RESTAURADOS chefe={pausedBoss}");
        pausedBoss = Entity.Null;
    }

    private static void RestoreAttackFlags(EntityManager manager, Entity boss, long originalLocks)
    {
        // Só retorna os bits pedidos e os que algum buff vivo ainda pede; nunca destruímos o buff para isto.
        if (manager.Exists(boss) && manager.TryGetComponentData(boss, out BuffableFlagState flags))
        {
            // Clears the whole mask, then adds back the requested original bits and every bit a
            // live buff still demands.
            flags.Value._Value = (flags.Value._Value & ~JudgmentLocks) | originalLocks
                | AngelWave.ReadBuffLocks(manager, boss, JudgmentLocks);
            manager.SetComponentData(boss, flags);
        }
    }

    /// <summary>
    /// Ao fim da pausa, devolve o aggro a um jogador da sala: o alvo atual, se ainda estiver
    /// entre eles, ou então o mais próximo.
    /// </summary>
    private void ReengageCombat(EntityManager manager, Entity boss)
    {
        // Lifts every lock except those still demanded by buffs, even when there are no players to
        // aim at.
        RestoreAttackFlags(manager, boss, 0L);
        if (players.Count == 0 || !manager.TryGetComponentData(boss, out AggroConsumer aggro) ||
            !manager.TryGetComponentData(boss, out Translation position)) return;
        var target = aggro.AggroTarget.GetEntityOnServer();
        // Keeps the current aggro target when it is still a player in the room; otherwise picks
        // the nearest room player.
        if (!players.Exists(player => player.Item1 == target))
        {
            float best = float.PositiveInfinity;
            foreach (var (player, where) in players)
            {
                float distance = math.distancesq(position.Value, where);
                if (distance >= best) continue;
                best = distance;
                target = player;
            }
            aggro.AggroTarget = new(false, target);
            aggro.AlertTarget = default;
            manager.SetComponentData(boss, aggro);
        }
        if (manager.HasBuffer<AggroBuffer>(boss))
        {
            var buffer = manager.GetBuffer<AggroBuffer>(boss);
            bool found = false;
            for (int index = 0; index < buffer.Length; index++)
            {
                // Refreshes the target's aggro entry so it is not removed and its weight is at
                // least the proximity weight.
                if (buffer[index].Entity != target) continue;
                var entry = buffer[index];
                entry.TaggedForRemovalTime = 0d;
                entry.ProximityValue = math.max(entry.ProximityValue, aggro.ProximityWeight);
                entry.Weight = math.max(entry.Weight, entry.ProximityValue);
                buffer[index] = entry;
                found = true;
                break;
            }
            if (!found)
            {
                // When the target has no entry, one is added with a weight of at least 1.
                float weight = math.max(1f, aggro.ProximityWeight);
                buffer.Add(new AggroBuffer { Entity = target, IsPlayer = true, ProximityValue = weight, Weight = weight });
            }
        }
        log.LogInfo($"ANJO_COMBATE_RETOMADO chefe={boss} alvo={target}");
    }

    internal static long ReadBuffLocks(EntityManager manager, Entity boss, long mask = JudgmentLocks)
    {
        long locks = 0L;
        if (!manager.HasBuffer<BuffBuffer>(boss)) return locks;
        foreach (var buff in manager.GetBuffer<BuffBuffer>(boss, true))
        {
            // Skips buff entities that are gone or already being destroyed, so ending buffs stop
            // contributing lock bits.
            if (!manager.Exists(buff.Entity)) continue;
            if (manager.TryGetComponentData(buff.Entity, out DestroyState destroyState) &&
                destroyState.Value != DestroyStateEnum.NotDestroyed) continue;
            if (manager.TryGetComponentData(buff.Entity, out BuffModificationFlagData modification))
                locks |= modification.ModificationTypes & mask;
        }
        return locks;
    }

    /// <summary>
    /// A missing or unsuitable prefab returns false and the caller interrupts the sweep; an
    /// exception cancels it and rethrows.
    /// </summary>
    private bool BeginPass(World world, Entity boss, float3[][] centers, quaternion rotation, double now)
    {
        try
        {
            if (!TrySpawn(world, centers, rotation)) return false;
        }
        catch
        {
            Cancel(world.EntityManager);
            throw;
        }
        // The first stripe arms on the next UpdateJudgment call, since nextWarningAt is already
        // due.
        nextWarningAt = now;
        nextStripe = 0;
        log.LogInfo($"ANJO_ONDA_AVISO chefe={boss} passagem={pass + 1}/{JudgmentPassCount} sentido={(pass % 2 == 0 ? "ida" : "volta")} faixas={centers.Length}");
        return true;
    }

    internal static bool TryGetRoomTiles(World world, out TileWorld tiles)
    {
        tiles = default;
        var mapper = world.GetExistingSystemManaged<ServerScriptMapper>();
        if (mapper is null ||
            !world.EntityManager.TryGetComponentData(mapper.GetSingletonEntity<TileWorldSingleton>(), out TileWorldSingleton singleton))
            return false;
        tiles = singleton.GetTileWorld();
        // Fails unless the tile world's allocations exist and hold at least one cell.
        return tiles.ChunkAllocation.IsCreated && tiles.WorldCells.IsCreated && tiles.WorldCells.Length != 0;
    }

    /// <summary>
    /// Escolhe, entre os pontos das faixas, o livre de colisão mais próximo do meio da área.
    /// </summary>
    internal static bool TryFindCenter(World world, float3[][] rows, out float3 center)
    {
        center = default;
        if (!TryGetRoomTiles(world, out var tileWorld)) return false;

        // The middle is the center of the bounding box of every row point on the horizontal plane.
        float2 min = new(float.PositiveInfinity), max = new(float.NegativeInfinity);
        foreach (var row in rows)
            foreach (var point in row)
            {
                min = math.min(min, point.xz);
                max = math.max(max, point.xz);
            }
        float2 middle = (min + max) * 0.5f;

        float best = float.PositiveInfinity;
        var polygon = TileCollisionHelper.CreateLinePolygon();
        try
        {
            var line = TileCollisionHelper.CreateMapData(polygon, tileWorld);
            foreach (var row in rows)
                foreach (var point in row)
                {
                    float distance = math.distancesq(point.xz, middle);
                    // Skips points farther than the best so far and points whose Radius circle
                    // hits static collision; if every point is blocked, best stays infinite and
                    // the call fails.
                    if (distance >= best || TileMapCollisionMath.CheckStaticCircle(
                            ref line, point.xz, TileLayerUtility.GetHeightLevel(point.y), Radius, MapCollisionFlags.Walkable)) continue;
                    best = distance;
                    center = point;
                }
        }
        finally
        {
            polygon.Dispose();
        }
        return float.IsFinite(best);
    }

    /// <summary>
    /// Divide o piso da sala em faixas perpendiculares ao maior eixo, ordenadas a partir do
    /// lado oposto ao alvo, e devolve a rotação da varredura.
    /// </summary>
    private bool TryPlan(float3 position, float3 target, out float3[][] centers, out quaternion rotation)
    {
        centers = [];
        rotation = quaternion.identity;
        // Tiles come from the reflected static "All" method called with heart; it fails if that
        // method or the Position property cannot be found.
        var getAll = floorAt?.DeclaringType?.GetMethod("All", BindingFlags.Public | BindingFlags.Static);
        var getPosition = floorRoom?.DeclaringType?.GetProperty("Position");
        if (getPosition is null || getAll?.Invoke(null, [heart]) is not System.Collections.IEnumerable tiles) return false;

        var floor = new List<float3>();
        float2 min = new(float.PositiveInfinity), max = new(float.NegativeInfinity);
        foreach (var tile in tiles)
        {
            if (floorRoom?.GetValue(tile) is not Entity tileRoom || tileRoom != room) continue;
            // Only tiles of this room within one unit of the boss's height count as floor.
            if (getPosition.GetValue(tile) is not float3 point || math.abs(point.y - position.y) > 1f) continue;
            floor.Add(point);
            min = math.min(min, point.xz);
            max = math.max(max, point.xz);
        }
        if (floor.Count == 0) return false;

        // The sweep runs along the longer side of the floor's bounding box; min.y and max.y hold z
        // coordinates.
        bool alongX = max.x - min.x >= max.y - min.y;
        // side is -1 when the target lies below the boss on that axis, otherwise +1, including a
        // difference of exactly 0.
        float side = (alongX ? target.x - position.x : target.z - position.z) < 0f ? -1f : 1f;
        var rows = new SortedDictionary<int, List<float3>>();
        foreach (var point in floor)
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    float3 cell = new(point.x + dx * Grid, point.y, point.z + dz * Grid);
                    // Cells of the 3×3 expansion that fall outside the room are dropped.
                    if (!InRoom(cell)) continue;
                    float offset = alongX ? cell.x - min.x : cell.z - min.y;
                    // Cells are grouped into rows by rounded Grid steps from the low edge; with
                    // side +1, a tile at offset 5 yields cells at keys 2, 3 and 4. Negating the
                    // key for side -1 makes the ascending sort start from the far, high edge, so
                    // the first row is always opposite the target.
                    int key = (int)math.round(side * offset / Grid);
                    if (!rows.TryGetValue(key, out var row)) rows.Add(key, row = []);
                    row.Add(cell);
                }
        // At least two rows are needed to sweep.
        if (rows.Count < 2) return false;

        centers = new float3[rows.Count][];
        int index = 0;
        foreach (var row in rows.Values) centers[index++] = row.ToArray();
        float3 forward = alongX ? new float3(side, 0f, 0f) : new float3(0f, 0f, side);
        // The sweep faces from the first row toward the target's side.
        rotation = quaternion.LookRotationSafe(forward, new float3(0f, 1f, 0f));
        return true;
    }

    private bool TrySpawn(World world, float3[][] centers, quaternion rotation)
    {
        EntityManager manager = world.EntityManager;
        var prefabs = PrefabCollectionSystem.GetPrefabLookupMap(world);
        var guidToEntity = prefabs.GuidToEntityMap;
        // The spear prefab must carry an AOE sequence, a damage event and a hit collider, checked
        // again below for exact shape and count.
        if (!guidToEntity.TryGetValue(new PrefabGUID(SpearPrefab), out var prefab) ||
            !manager.HasBuffer<TargetAOESequence>(prefab) || !manager.HasBuffer<DealDamageOnGameplayEvent>(prefab) ||
            !manager.HasBuffer<HitColliderCast>(prefab))
            return false;

        var sequences = manager.GetBuffer<TargetAOESequence>(prefab, true);
        var colliders = manager.GetBuffer<HitColliderCast>(prefab, true);
        var damageEvents = manager.GetBuffer<DealDamageOnGameplayEvent>(prefab, true);
        if (sequences.Length == 0 || sequences[0].Sequence.GuidHash == 0 || sequences[0].ImpactSequence.GuidHash == 0 ||
            colliders.Length != 1 || colliders[0].Shape.Type != TriggerShapeType.Circle ||
            math.abs(colliders[0].Shape.RadiusOrWidth - Radius) > 0.01f || damageEvents.Length != 1)
            return false;

        damage = damageEvents[0].Parameters;
        // Holy damage with a fixed raw value of 650 and no scaling factor or percentage.
        damage.MainType = MainDamageType.Holy;
        damage.MainFactor = 0f;
        damage.RawDamageValue = Damage;
        damage.RawDamagePercent = 0f;

        var built = new Stripe[centers.Length];
        // Odd passes run backwards: rows in reverse order and the facing turned 180 degrees.
        bool reversed = (pass & 1) != 0;
        if (reversed) rotation = math.mul(rotation, quaternion.RotateY(math.PI));
        for (int index = 0; index < built.Length; index++)
        {
            var row = centers[reversed ? centers.Length - index - 1 : index];
            // Warning slots start empty; ArmWarnings fills them when the stripe arms.
            built[index] = new Stripe(row, new Entity[row.Length], FirstImpact);
        }
        stripes = built;
        nextWarning = 0;
        spear = prefab;
        passRotation = rotation;
        return true;
    }

    private void ArmWarnings(EntityManager manager, double now)
    {
        // Arms nothing when no pass runs, all stripes are armed, or the spacing has not elapsed.
        if (stripes is not { } current || nextWarning == current.Length || now < nextWarningAt) return;
        var stripe = current[nextWarning];
        try
        {
            for (int index = 0; index < stripe.Warnings.Length; index++)
            {
                stripe.Warnings[index] = manager.Instantiate(spear);
                PrepareWarning(manager, stripe.Warnings[index], stripe.Centers[index], passRotation, stripe.Delay);
            }
            stripe.ImpactAt = now + stripe.Delay;
            nextWarning++;
            nextWarningAt = now + StripInterval;
        }
        catch
        {
            Cancel(manager);
            throw;
        }
    }

    internal static void PrepareWarning(EntityManager manager, Entity marker, float3 point, quaternion rotation, float delay)
    {
        // Removes the spawn-time positioning, hit, damage and buff components, so the instance
        // only marks the spot; ApplyHits deals the damage instead.
        manager.RemoveComponent<GetTranslationOnSpawn>(marker);
        manager.RemoveComponent<GetOwnerRotation>(marker);
        manager.RemoveComponent<GetOwnerRotationOnlyOnSpawnTag>(marker);
        manager.RemoveComponent<GetOwnerTeamOnSpawn>(marker);
        manager.RemoveComponent<OffsetTranslationOnSpawn>(marker);
        manager.RemoveComponent<OffsetLastTranslationOnSpawn>(marker);
        manager.RemoveComponent<HitColliderCast>(marker);
        manager.RemoveComponent<DealDamageOnGameplayEvent>(marker);
        manager.RemoveComponent<ApplyBuffOnGameplayEvent>(marker);
        manager.SetComponentData(marker, new Translation { Value = point });
        manager.SetComponentData(marker, new Rotation { Value = rotation });

        var area = manager.GetComponentData<TargetAoE>(marker);
        area.TargetPositionType = TargetAoE.TargetPositionTypeEnum.PlayerTeamsCastLocation;
        area.HandleCollisionType = TargetAoE.HandleCollisionTypeEnum.HandleAsIs;
        // The AoE is fixed at the given point with no random offset, and its timing equals the
        // stripe delay.
        area.StartPosition = area.EndPosition = point;
        area.MinRange = area.MaxRandomTimeAdded = 0f;
        area.MinTime = area.MaxTime = delay;
        area.UseRandomOffset = area.FindValidPositionFromMax = false;
        manager.SetComponentData(marker, area);

        var life = manager.GetComponentData<LifeTime>(marker);
        // The marker lives exactly as long as the delay, so it disappears at impact.
        life.Duration = delay;
        manager.SetComponentData(marker, life);
    }

    private static bool Confirm(EntityManager manager, Stripe stripe)
    {
        // Every warning of the stripe must be ready; one failure leaves the stripe unconfirmed.
        for (int index = 0; index < stripe.Warnings.Length; index++)
            if (!IsWarningReady(manager, stripe.Warnings[index], stripe.Centers[index], stripe.Delay)) return false;
        return true;
    }

    /// <summary>
    /// Ready means spawned, placed within 0.2 units of its point (0.04 is 0.2 squared) and with a
    /// lifetime within 0.04 s of the delay.
    /// </summary>
    internal static bool IsWarningReady(EntityManager manager, Entity marker, float3 point, float delay) =>
        manager.Exists(marker) &&
        !manager.HasComponent<SpawnTag>(marker) &&
        manager.TryGetComponentData(marker, out Translation where) &&
        manager.TryGetComponentData(marker, out LifeTime life) &&
        math.distancesq(where.Value, point) <= 0.04f &&
        math.abs(life.Duration - delay) <= 0.04f;

    /// <returns>Quantos jogadores foram atingidos por esta faixa.</returns>
    private int ApplyHits(EntityManager manager, Entity boss, float3[] centers)
    {
        int hits = 0;
        // The break means each player is counted and damaged at most once per stripe, however many
        // of its centers overlap them.
        foreach (var (player, where) in players)
            foreach (var center in centers)
                if (math.abs(where.y - center.y) <= 1f && math.distancesq(where.xz, center.xz) <= Radius * Radius)
                {
                    DealDamageEvent.CreateDealDamageEvent(manager, player, damage, boss, 1f);
                    hits++;
                    break;
                }
        return hits;
    }

    private void ReadPlayers(World world, Entity boss, double now)
    {
        var manager = world.EntityManager;
        players.Clear();
        if (!manager.TryGetComponentData(boss, out Translation bossPosition)) return;
        // Participants that are gone or dead are dropped before the room check.
        participants.RemoveWhere(entity => !manager.Exists(entity) ||
            !manager.TryGetComponentData(entity, out Health health) || health.IsDead);
        // With the room closed and no participants left, players stays empty so Update ends the
        // attempt.
        if (roomClosed && participants.Count == 0) return;

        using var query = manager.CreateEntityQuery(
            ComponentType.ReadOnly<PlayerCharacter>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Health>());
        using var entities = query.ToEntityArray(Allocator.Temp);
        foreach (var entity in entities)
        {
            var character = manager.GetComponentData<PlayerCharacter>(entity);
            var health = manager.GetComponentData<Health>(entity);
            float3 position = manager.GetComponentData<Translation>(entity).Value;
            if (health.IsDead || health.Value <= 0f) continue;
            // 80 unidades: perseguição extensa sobrevive, mas um jogador abandonado não prende isto.
            if (!manager.Exists(character.UserEntity) ||
                !manager.TryGetComponentData(character.UserEntity, out User account) || !account.IsConnected ||
                math.distancesq(bossPosition.Value.xz, position.xz) > 80f * 80f) continue;
            // Players outside the room are not targets, but their position is kept for
            // ReturnOutside.
            if (InRoom(position)) players.Add((entity, position));
            else lastOutside[entity] = position;
        }
        if (!roomClosed) CloseRoomIfEngaged(manager, boss, now);
        if (roomClosed) EnforceRoomAdmission(world, now);
    }

    /// <summary>
    /// Com a sala fechada, a instância não aceita novos participantes: quem entra é devolvido
    /// para fora e avisado.
    /// </summary>
    private void EnforceRoomAdmission(World world, double now)
    {
        var manager = world.EntityManager;
        rejectedPlayers.Clear();
        // Iterates backwards so RemoveAt does not shift entries not yet visited.
        for (int index = players.Count - 1; index >= 0; index--)
        {
            var (entity, position) = players[index];
            if (participants.Contains(entity)) continue;
            players.RemoveAt(index);
            // Non-participants are always dropped as targets, but only those actually moved out
            // receive the message.
            if (ReturnOutside(world, entity, position)) rejectedPlayers.Add(entity);
        }
        foreach (var entity in rejectedPlayers)
            if (!entryMessageAt.TryGetValue(entity, out double allowedAt) || now >= allowedAt)
            {
                if (manager.TryGetComponentData(entity, out PlayerCharacter character) &&
                    manager.TryGetComponentData(character.UserEntity, out User account))
                {
                    var message = new FixedString512Bytes("O combate com o Anjo Divino já começou. Aguarde a próxima tentativa.");
                    ServerChatUtils.SendSystemMessageToClient(manager, account, ref message);
                    entryMessageAt[entity] = now + 3d;
                }
            }
    }

    private void CloseRoomIfEngaged(EntityManager manager, Entity boss, double now)
    {
        if (players.Count == 0) return;
        // The room closes once the boss has lost any health or its aggro target is a player in the
        // room.
        bool damaged = manager.TryGetComponentData(boss, out Health bossHealth) && bossHealth.Value < bossHealth.MaxHealth.Value;
        var target = manager.TryGetComponentData(boss, out AggroConsumer aggro)
            ? aggro.AggroTarget.GetEntityOnServer() : Entity.Null;
        if (!damaged && !players.Exists(player => player.Item1 == target)) return;
        // Every player in the room at that moment becomes a participant, and combat reengagement
        // is scheduled 0.2 s later.
        foreach (var (entity, _) in players) participants.Add(entity);
        roomClosed = true;
        resumeCombatAt = now + JudgmentWindup * 0.2;
        log.LogInfo($"ANJO_SALA_FECHADA chefe={boss} jogadores={participants.Count}");
    }

    private bool ReturnOutside(World world, Entity entity, float3 position)
    {
        // Prefers the player's last outside position unless that spot now counts as inside the
        // room; otherwise it searches for an exit.
        if (!lastOutside.TryGetValue(entity, out var target) || InRoom(target))
            if (!TryFindExit(world, position, out target)) return false;
        var manager = world.EntityManager;
        manager.SetComponentData(entity, new Translation { Value = target });
        if (manager.HasComponent<LastTranslation>(entity)) manager.SetComponentData(entity, new LastTranslation { Value = target });
        if (manager.HasComponent<Velocity>(entity)) manager.SetComponentData(entity, default(Velocity));
        lastOutside[entity] = target;
        return true;
    }

    /// <summary>
    /// Escolhe o tile livre fora da sala, no mesmo andar, mais próximo da posição dada.
    /// </summary>
    private bool TryFindExit(World world, float3 position, out float3 outside)
    {
        outside = default;
        var tiles = floorAt?.DeclaringType?.GetMethod("All", BindingFlags.Public | BindingFlags.Static)
            ?.Invoke(null, [heart]) as System.Collections.IEnumerable;
        var getPosition = floorRoom?.DeclaringType?.GetProperty("Position");
        if (getPosition is null || tiles is null || !TryGetRoomTiles(world, out var tileWorld)) return false;

        float best = float.PositiveInfinity;
        var polygon = TileCollisionHelper.CreateLinePolygon();
        try
        {
            var line = TileCollisionHelper.CreateMapData(polygon, tileWorld);
            foreach (var floor in tiles)
            {
                // Candidates are tiles of other rooms on the same floor that are not inside this
                // room and have 0.6 units of clearance.
                if (floorRoom?.GetValue(floor) is not Entity tileRoom || tileRoom == room) continue;
                if (getPosition.GetValue(floor) is not float3 candidate || math.abs(candidate.y - position.y) > 1f) continue;

                float distance = math.distancesq(candidate.xz, position.xz);
                if (distance >= best || InRoom(candidate) || TileMapCollisionMath.CheckStaticCircle(
                        ref line, candidate.xz, TileLayerUtility.GetHeightLevel(candidate.y), 0.6f, MapCollisionFlags.Walkable)) continue;
                best = distance;
                outside = candidate;
            }
        }
        finally
        {
            polygon.Dispose();
        }
        return float.IsFinite(best);
    }

    private bool InRoom(float3 position)
    {
        if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z)) return false;
        // Reflection writes the out tile back into arguments[2], which the room check then reads.
        object?[] arguments = [heart, position, null];
        // True only when the lookup succeeds and the tile belongs to this exact room.
        return floorAt?.Invoke(null, arguments) is true && floorRoom?.GetValue(arguments[2]) is Entity tile && tile == room;
    }

    internal void ResetAttempt(EntityManager manager)
    {
        // Returns every mechanic and every timer to a fresh attempt, and reopens the room.
        swordRain.Reset(manager);
        swordRainFailed = false;
        Cancel(manager);
        seals.ResetAttempt(manager);
        relay.ResetAttempt(manager);
        sentence.ResetAttempt(manager);
        roomClosed = false;
        participants.Clear();
        entryMessageAt.Clear();
        lastOutside.Clear();
        finalQueue.Clear();
        nextFinalThreshold = FirstFinalThreshold;
        finalSealActive = false;
        resumeCombatAt = 0d;
        waveFinished = false;
        reported = false;
        pass = nextStripe = nextWarning = 0;
        nextProbe = nextJudgmentAt = nextPassAt = 0d;
    }

    private void ResetAfterWipe(EntityManager manager, Entity boss)
    {
        ResetAttempt(manager);
        // Restores health and maximum recovery health to full.
        if (manager.TryGetComponentData(boss, out Health health) && health.MaxHealth.Value > 0f)
        {
            health.Value = health.MaxRecoveryHealth = health.MaxHealth.Value;
            manager.SetComponentData(boss, health);
        }
        if (manager.HasBuffer<AggroBuffer>(boss))
        {
            manager.GetBuffer<AggroBuffer>(boss).Clear();
        }
        if (manager.TryGetComponentData(boss, out AggroConsumer aggro))
        {
            aggro.AlertTarget = aggro.AggroTarget = default;
            manager.SetComponentData(boss, aggro);
        }
        // The boss is moved back to its spawn position only if that position lies inside the room.
        if (manager.TryGetComponentData(boss, out SpawnTransform spawn) && InRoom(spawn.Position))
        {
            manager.SetComponentData(boss, new Translation { Value = spawn.Position });
            if (manager.HasComponent<LastTranslation>(boss)) manager.SetComponentData(boss, new LastTranslation { Value = spawn.Position });
        }
        if (manager.HasBuffer<PathBuffer>(boss))
        {
            manager.GetBuffer<PathBuffer>(boss).Clear();
        }
        if (manager.HasComponent<Velocity>(boss)) manager.SetComponentData(boss, default(Velocity));
        // Encerra o buff de combate para o chefe sair do estado de luta.
        if (manager.HasBuffer<BuffBuffer>(boss))
        {
            var inCombat = Entity.Null;
            foreach (var buff in manager.GetBuffer<BuffBuffer>(boss, true))
            {
                // Only the first live in-combat buff found is destroyed.
                if (buff.PrefabGuid.GuidHash != InCombatBuff || !manager.Exists(buff.Entity)) continue;
                inCombat = buff.Entity;
                break;
            }
            if (inCombat != Entity.Null)
                DestroyUtility.CreateDestroyEvent(manager, inCombat, DestroyReason.Default, DestroyDebugReason.None);
        }
        log.LogInfo($"ANJO_WIPE_REINICIO chefe={boss}");
    }

    private void Cancel(EntityManager manager)
    {
        // Resumes with the original lock bits, drops the planned rows and destroys every armed
        // warning; pass is reset only by StartJudgment.
        ResumeAttacks(manager);
        ClearJudgmentAnimation(manager);
        sweepRows = null;
        if (stripes is null) return;
        foreach (var stripe in stripes) DestroyWarnings(manager, stripe);
        stripes = null;
    }

    private static void DestroyWarnings(EntityManager manager, Stripe stripe)
    {
        // Slots that were never armed hold Entity.Null and fail the existence check.
        foreach (var warning in stripe.Warnings)
            if (manager.Exists(warning))
                DestroyUtility.CreateDestroyEvent(manager, warning, DestroyReason.Default, DestroyDebugReason.None);
    }
}
