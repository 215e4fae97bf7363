/*
 * Server ECS systems call into this class with cast events, dash spawns, damage and stat-change
 * events, hit-consumed events and defense buffers, and they call a throttled Update from a system
 * group. Every entry point first calls InServer, which accepts only a world named "Server" and
 * empties all tracking collections whenever that world's SequenceNumber changes. For registered
 * wolf bosses, ReadCasts parks each matching cast in `pending`. ReadDashSpawns pairs it with the
 * dash entity, and the damage, consume and buffer hooks fill in impact and defense data; Update
 * resolves the dash shortly after it ends, which can trigger DashExplosion. The other boss
 * encounters are keyed by boss entity, driven from Update and reset together when a room or an
 * attempt restarts, and each hook logs its first failure once through ReportError.
 */
using BepInEx.Logging;
using ProjectM;
using ProjectM.Gameplay;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using ProjectM.Shared;
using Stunlock.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace WolfDashMechanic;

/// <summary>
/// Each instance keeps all of its tracking state in the fields at the bottom. No caller needs to
/// clear them between server worlds, because InServer drops everything at once when it sees a new
/// world sequence number.
/// </summary>
sealed class CombatDiagnostics
{
    /// <summary>
    /// Overload that enables both tristanDamage and jadeDamage. Those flags are passed into the two
    /// encounters' Update calls, and tristanDamage also decides whether damage traced back to a
    /// registered Tristan boss is dropped in BlockHolyFriendlyFire.
    /// </summary>
    internal CombatDiagnostics(
        ManualLogSource log,
        bool verbose,
        bool single,
        bool doubleDash,
        bool triple,
        DashExplosion? explosion) : this(log, verbose, single, doubleDash, triple, explosion, true, true)
    {
    }

    /// <summary>
    /// The three stage flags decide which dash types are tracked and logged. A null explosion turns
    /// off explosion handling, although unlinked dashes are still tracked when verbose is set.
    /// </summary>
    internal CombatDiagnostics(
        ManualLogSource log,
        bool verbose,
        bool single,
        bool doubleDash,
        bool triple,
        DashExplosion? explosion,
        bool tristanDamage,
        bool jadeDamage = true)
    {
        this.log = log;
        this.verbose = verbose;
        // The order single, double, triple fixes the index each stage type reads in
        // `enabledTypes`.
        enabledTypes = [single, doubleDash, triple];
        this.explosion = explosion;
        this.tristanDamage = tristanDamage;
        this.jadeDamage = jadeDamage;
        // The paladin beam and the phase protection are created here, owned by this instance, and
        // cleared together with the other per-world state in InServer.
        paladinBeam = new PaladinBeam(log);
        phaseProtection = new DungeonPhaseProtection(log);
    }

    /// <summary>
    /// The reflection handles are passed on unchanged to PaladinBeam. Calling InServer first also
    /// wipes the state of a previous world, so the registration lands in fresh collections.
    /// </summary>
    internal void RegisterPaladin(
        World world,
        Entity unit,
        string group,
        Entity heart,
        Entity room,
        System.Reflection.MethodInfo floorAt,
        System.Reflection.PropertyInfo floorRoom)
    {
        if (!InServer(world))
            return;
        paladinBeam.Register(unit, group, heart, room, floorAt, floorRoom);
    }

    /// <summary>
    /// Holy units are the targets that BlockHolyFriendlyFire protects from damage whose source
    /// chain leads to another holy unit. Update removes entries whose entity no longer exists.
    /// </summary>
    internal void RegisterHolyUnit(World world, Entity unit)
    {
        if (InServer(world))
            holyUnits.Add(unit);
    }

    /// <summary>
    /// Because TryAdd is used, a second registration for the same unit keeps the first wave and
    /// logs nothing. The same first-wins rule applies to every encounter registration below.
    /// </summary>
    internal void RegisterAngel(World world, Entity unit, AngelWave wave)
    {
        if (!InServer(world) || !angelWaves.TryAdd(unit, wave))
            return;
        log.LogInfo($"ANJO_ONDA_REGISTRADO chefe={unit}");
    }

    internal void RegisterTristan(World world, Entity unit, TristanEncounter encounter)
    {
        if (!InServer(world) || !tristanEncounters.TryAdd(unit, encounter))
            return;
        log.LogInfo($"TRISTAN_REGISTRADO chefe={unit}");
    }

    /// <summary>
    /// This only acts when the given world is the same instance InServer last accepted;
    /// worldSequence is null until then, so an early call does nothing. Each encounter is cancelled
    /// or reset before its dictionary is cleared, which lets it undo its own effects. Dungeon boss
    /// stats, wolves, dashes, holy units and the paladin beam are left in place.
    /// </summary>
    internal void ClearEncounters(World world)
    {
        if (!world.IsCreated || world.SequenceNumber != worldSequence)
            return;
        phaseProtection.Clear();
        foreach (var (unit, encounter) in tristanEncounters)
            encounter.Cancel(world, unit);
        tristanEncounters.Clear();
        foreach (var (unit, encounter) in jadeEncounters)
            encounter.Cancel(world, unit);
        jadeEncounters.Clear();
        foreach (var (unit, encounter) in belmontEncounters)
            encounter.Cancel(world, unit);
        belmontEncounters.Clear();
        foreach (var (unit, encounter) in cristinaEncounters)
            encounter.Reset(world.EntityManager, unit);
        cristinaEncounters.Clear();
        foreach (var wave in angelWaves.Values)
            wave.ResetAttempt(world.EntityManager);
        angelWaves.Clear();
    }

    internal void RegisterBelmont(World world, Entity unit, BelmontEncounter encounter)
    {
        if (!InServer(world) || !belmontEncounters.TryAdd(unit, encounter))
            return;
        log.LogInfo($"BELMONT_REGISTRADO chefe={unit} grupo=ev107:belmont");
    }

    internal void RegisterCristina(World world, Entity unit, CristinaEncounter encounter)
    {
        if (!InServer(world) || !cristinaEncounters.TryAdd(unit, encounter))
            return;
        log.LogInfo($"CRISTINA_REGISTRADA chefe={unit} grupo=ev86:cristina");
    }

    internal void RegisterJade(World world, Entity unit, JadeEncounter encounter)
    {
        if (!InServer(world) || !jadeEncounters.TryAdd(unit, encounter))
            return;
        log.LogInfo($"JADE_REGISTRADA chefe={unit}");
    }

    /// <summary>
    /// Returns false for a unit with no registered Jade encounter.
    /// </summary>
    internal bool IsJadeFiringPosition(Entity unit, float3 position)
    {
        return jadeEncounters.TryGetValue(unit, out var encounter) &&
            encounter.IsFiringPosition(position);
    }
    /// <summary>
    /// Destroys damage events that should not land, in two cases. The first is when the target is a
    /// holy unit and the source chain reaches a different holy unit within six links. The second is
    /// when the source chain reaches a suppressed boss. Angel and Cristina encounters play no part
    /// here.
    /// </summary>
    internal void BlockHolyFriendlyFire(StatChangeSystem system)
    {
        // This is a cheap exit when no collection relevant to the filter has entries. It runs
        // before InServer, so the world-change reset is not triggered from this path when
        // everything is empty.
        if ((holyUnits.Count == 0 && tristanEncounters.Count == 0 &&
            jadeEncounters.Count == 0 && belmontEncounters.Count == 0) ||
            !InServer(system.World))
        {
            return;
        }

        try
        {
            var manager = system.EntityManager;
            // The query is created on every call and disposed in the outer finally. The event
            // array is disposed in the inner finally, so neither leaks when an event read throws.
            var query = manager.CreateEntityQuery(
                ComponentType.ReadOnly<StatChangeEvent>());
            try
            {
                var events = query.ToEntityArray(Allocator.Temp);
                try
                {
                    foreach (var entity in events)
                    {
                        var change = manager.GetComponentData<StatChangeEvent>(entity);
                        // Only negative Health changes, which are damage, are examined. Healing,
                        // zero changes and other stats pass through untouched.
                        if (change.StatType != StatType.Health || change.Change >= 0f)
                            continue;
                        // Both consume calls run for every damage event from a Jade or Belmont
                        // boss, even when the holy rule later drops the event. A true result
                        // exempts the event only from boss suppression.
                        var jadeShot = jadeEncounters.TryGetValue(
                            change.Source, out var jade) &&
                            jade.ConsumeCrossfireDamage(entity);
                        var belmontShot = belmontEncounters.TryGetValue(
                            change.Source, out var belmont) &&
                            belmont.ConsumeDamage(entity);
                        if ((holyUnits.Contains(change.Entity) &&
                            IsAlliedSource(manager, change.Source, change.Entity, 6)) ||
                            (!jadeShot && !belmontShot &&
                            IsSuppressedBossSource(manager, change.Source, 6)))
                        {
                            // Destroying the event entity removes that health change from the
                            // pending events; no other component is modified.
                            manager.DestroyEntity(entity);
                        }
                    }
                }
                finally
                {
                    events.Dispose();
                }
            }
            finally
            {
                query.Dispose();
            }
        }
        catch (Exception exception)
        {
            // Any exception skips the remaining events of this pass, and only the first failure
            // for this hook name is logged.
            ReportError("proteção entre NPCs sagrados", exception);
        }
    }

    /// <summary>
    /// Walks the owner link first and then the creator link, with `remaining` limiting the hops.
    /// The caller passes 6, so at most seven entities are checked along a path. A registered boss
    /// decides at once and nothing beyond it is followed. For example, a projectile owned by a
    /// Tristan boss is checked with 6, the boss with 5, and the result is the boss's rule.
    /// </summary>
    private bool IsSuppressedBossSource(
        EntityManager manager,
        Entity source,
        int remaining)
    {
        if (source == Entity.Null || (
            tristanEncounters.Count == 0 && jadeEncounters.Count == 0 &&
            belmontEncounters.Count == 0))
        {
            return false;
        }

        // When tristanDamage is off, every damage event traced to this boss is suppressed;
        // otherwise damage is suppressed only while its attacks are paused.
        if (tristanEncounters.TryGetValue(source, out var tristan))
            return !tristanDamage || tristan.AttacksPaused;
        if (jadeEncounters.TryGetValue(source, out var jade))
            return jade.Active;
        if (belmontEncounters.TryGetValue(source, out var belmont))
            return belmont.Active;

        if (remaining == 0)
            return false;
        // Links that point back to the same entity are skipped. Longer cycles are bounded only by
        // the hop counter.
        if (TryRead<EntityOwner>(manager, source, out var owner) &&
            owner.Owner != source &&
            IsSuppressedBossSource(manager, owner.Owner, remaining - 1))
        {
            return true;
        }

        return TryRead<EntityCreator>(manager, source, out var creator) &&
            creator.Creator.GetEntityOnServer() != source &&
            IsSuppressedBossSource(
                manager,
                creator.Creator.GetEntityOnServer(),
                remaining - 1);
    }

    /// <summary>
    /// Returns true when the source chain reaches any holy unit other than the target. A branch
    /// that arrives at the target itself stops with false, so a holy unit's own projectiles do not
    /// count as allied fire against it.
    /// </summary>
    private bool IsAlliedSource(
        EntityManager manager,
        Entity source,
        Entity target,
        int linksLeft)
    {
        if (source == Entity.Null || source == target)
            return false;
        if (holyUnits.Contains(source))
            return true;
        if (linksLeft == 0)
            return false;

        if (TryRead<EntityOwner>(manager, source, out var owner) &&
            owner.Owner != source &&
            IsAlliedSource(manager, owner.Owner, target, linksLeft - 1))
        {
            return true;
        }

        return TryRead<EntityCreator>(manager, source, out var creator) &&
            creator.Creator.GetEntityOnServer() != source &&
            IsAlliedSource(
                manager,
                creator.Creator.GetEntityOnServer(),
                target,
                linksLeft - 1);
    }

    /// <summary>
    /// The first registration wins through TryAdd on dungeonBossStats, so a duplicate call also
    /// ignores its wolf flag, beam and room. The level is always applied. The native modifier and
    /// the health value are applied only for a positive maximum, and health only while the boss is
    /// alive.
    /// </summary>
    internal void RegisterDungeonBoss(
        World world,
        Entity boss,
        string group,
        int maximumHealth,
        int level,
        bool isWolf,
        MeredithBeam? beam,
        DungeonRoomAttempt? room)
    {
        if (!InServer(world) ||
            !dungeonBossStats.TryAdd(boss, (maximumHealth, level)))
        {
            return;
        }

        if (isWolf)
            dungeonWolves.Add(boss);
        if (beam != null)
            meredithBeams.Add(boss, beam);
        if (room != null)
            dungeonRooms.Add(boss, room);

        // The result is used only in the registration log line; SetHealth runs whether or not the
        // modifier was created.
        var nativeModifierCreated = maximumHealth > 0 &&
            DungeonBossHealth.TrySetNativeModifier(world, boss, maximumHealth);
        var manager = world.EntityManager;
        DungeonBossHealth.SetLevel(manager, boss, level);
        if (maximumHealth > 0 &&
            TryRead<Health>(manager, boss, out var health) &&
            !health.IsDead)
        {
            DungeonBossHealth.SetHealth(manager, boss, health, maximumHealth, true);
        }
        // Marking the boss as initializing makes the first qualifying pass in Update call
        // SetHealth with firstPass true.
        initializingBosses.Add(boss);
        log.LogInfo($"CHEFE_DUNGEON_REGISTRADO grupo={group} chefe={boss} vida_maxima={maximumHealth} nivel={level} modificador_nativo={nativeModifierCreated}");
    }

    /// <summary>
    /// Forwards straight to DungeonPhaseProtection.
    /// </summary>
    internal void RegisterPhaseProtection(Entity boss, string group, int prefab)
    {
        phaseProtection.Register(boss, group, prefab);
    }

    /// <summary>
    /// These two calls bracket the stat change processing and pass raw Stopwatch ticks, while the
    /// encounter updates receive seconds.
    /// </summary>
    internal void BeforePhaseDamage(StatChangeSystem system)
    {
        if (InServer(system.World))
            phaseProtection.BeforeDamage(system.EntityManager, Stopwatch.GetTimestamp());
    }

    internal void AfterPhaseDamage(StatChangeSystem system)
    {
        if (InServer(system.World))
            phaseProtection.AfterDamage(system.EntityManager, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Reads three event streams in order: cast-started events, pre-cast-finished events, then
    /// interruptions. Each cast runs through a fixed chain of rules: Cristina channel, active Jade,
    /// Tristan observation, active Belmont, Tristan input lock, dodge detection, paused Angel and
    /// finally wolf dash tracking. A `continue` means a character handled by an earlier rule never
    /// reaches the later ones.
    /// </summary>
    internal void ReadCasts(AbilityRunScriptsSystem system)
    {
        try
        {
            if (!InServer(system.World))
                return;

            var manager = system.EntityManager;
            var casts = system._OnCastStartedQuery.ToComponentDataArray<AbilityCastStartedEvent>(Allocator.Temp);
            try
            {
                for (var index = 0; index < casts.Length; index++)
                {
                    var cast = casts[index];
                    // While Cristina is channeling, every native cast she starts is interrupted.
                    if (cristinaEncounters.TryGetValue(cast.Character, out var cristina) && cristina.Channeling)
                    {
                        AngelWave.InterruptNativeCast(system.World, cast.Character);
                        continue;
                    }
                    // An active Jade may only use the scripted snipe ability; any other cast is
                    // interrupted. Either way, she skips the rest of the chain.
                    if (jadeEncounters.TryGetValue(cast.Character, out var jade) && jade.Active)
                    {
                        if (jade.IsScriptedSnipe(cast.Ability))
                        {
                            log.LogInfo($"JADE_SNIPE_NATIVO chefe={cast.Character} habilidade={cast.Ability}");
                        }
                        else
                        {
                            AngelWave.InterruptNativeCast(system.World, cast.Character);
                        }
                        continue;
                    }

                    // Tristan sees every cast by its own boss and does not end the chain, so the
                    // same cast can still be interrupted by a later rule.
                    if (tristanEncounters.TryGetValue(cast.Character, out var tristan))
                        tristan.ObserveBossCast(system.World, cast);
                    // An active Belmont has a cast interrupted only when it is not the whip windup
                    // and it matches the ability bar's current CastAbility. Every Belmont cast
                    // then skips the remaining rules.
                    if (belmontEncounters.TryGetValue(cast.Character, out var belmont) && belmont.Active)
                    {
                        if (!belmont.IsWhipWindup(cast.Ability) &&
                            TryRead<AbilityBar_Shared>(
                                manager,
                                cast.Character,
                                out var bar) &&
                            bar.CastAbility.GetEntityOnServer() == cast.Ability)
                        {
                            AngelWave.InterruptNativeCast(system.World, cast.Character);
                        }
                        continue;
                    }
                    // The lock check runs for any casting character, players included, against
                    // every registered Tristan encounter.
                    if (IsLockedByTristan(manager, cast.Character))
                    {
                        AngelWave.InterruptNativeCast(system.World, cast.Character);
                        continue;
                    }
                    // A player cast counts as a dodge when the dodge button drove it or the
                    // ability carries teleport data. Every Tristan encounter then receives it with
                    // the current time in seconds.
                    if (tristanEncounters.Count != 0 &&
                        TryRead<PlayerCharacter>(manager, cast.Character, out _))
                    {
                        var dodge =
                            (TryRead<EntityAbilityInput>(manager, cast.Character, out var input) &&
                            input.CastInput == ButtonInputAction.Dodge) ||
                            (TryRead<AbilityState>(manager, cast.Ability, out var ability) &&
                            (ability.AbilityTypeFlag & AbilityTypeFlag.HasTeleportData) != 0);
                        if (dodge)
                        {
                            var now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
                            foreach (var active in tristanEncounters.Values)
                                active.ObserveDodge(system.World, cast.Character, now);
                        }
                    }
                    if (angelWaves.TryGetValue(cast.Character, out var wave) && wave.AttacksPaused)
                    {
                        AngelWave.InterruptNativeCast(system.World, cast.Character);
                        continue;
                    }
                    // Only registered dungeon wolves go on to dash tracking.
                    if (!dungeonWolves.Contains(cast.Character))
                        continue;

                    // The group id comes from AbilityGroupState.GroupId when that component
                    // exists. Otherwise it is the group's PrefabGUID hash, or 0 when neither
                    // exists. The cast id is built the same way from the ability entity.
                    var groupId = TryRead<AbilityGroupState>(manager, cast.AbilityGroup, out var group)
                        ? group.GroupId.GuidHash
                        : Prefab(manager, cast.AbilityGroup);
                    var castId = TryRead<AbilityState>(manager, cast.Ability, out var state)
                        ? state.AbilityId.GuidHash
                        : Prefab(manager, cast.Ability);
                    // DashCatalog maps the group and cast pair to a dash stage, and a pair it does
                    // not know is ignored.
                    if (!DashCatalog.TryGetStage(groupId, castId, out var stage))
                        continue;
                    // The same ability at the same game time is the same cast seen again. Skipping
                    // it avoids a second howl and keeps the original ObservedAt for the 5 s spawn
                    // window.
                    if (pending.TryGetValue(cast.Character, out var existing) &&
                        existing.Ability == cast.Ability && existing.GameTime == cast.Time)
                    {
                        continue;
                    }

                    var target = ReadAggroTarget(manager, cast.Character);
                    // `enabledTypes` is indexed by the stage type's integer value, in constructor
                    // order: single, double, triple. The enum order must match that.
                    if (enabledTypes[(int)stage.Type] &&
                        TryRead<Health>(manager, cast.Character, out var castHealth) &&
                        !castHealth.IsDead)
                    {
                        // The dome phase is fixed when the cast is observed, at half of maximum
                        // health or below. The dash keeps that value even if health changes before
                        // it spawns.
                        var domePhase = InSpecialPhase(castHealth);
                        // A howl is attempted for every enabled, living wolf cast. The log line is
                        // written only when the sequence entity was created.
                        if (PlayHowl(system.World, cast.Character))
                        {
                            log.LogInfo($"WOLF_BOSS_HOWL wolf={cast.Character} {stage.Type} {stage.Segment}/{stage.Count} vida={castHealth.Value}/{castHealth.MaxHealth.Value} t={cast.Time:F3}");
                        }
                        // This overwrites any earlier cast for the same wolf, so only the latest
                        // cast per wolf waits for its dash.
                        pending[cast.Character] = new Cast(
                            cast.Ability,
                            stage,
                            cast.Time,
                            Stopwatch.GetTimestamp(),
                            target.Entity,
                            target.Scope,
                            domePhase);
                        if (verbose && enabledTypes[(int)stage.Type])
                        {
                            log.LogInfo($"CAST wolf={cast.Character} {stage.Type} {stage.Segment}/{stage.Count} cast={castId} grupo={groupId} alvo={target.Entity} escopo={target.Scope} fase_domo={domePhase} t={cast.Time:F3}");
                        }
                    }
                }
            }
            finally
            {
                casts.Dispose();
            }

            // Pre-cast releases are read only when a Belmont or Cristina encounter exists. Belmont
            // receives releases from its own boss only, while every Cristina encounter receives
            // every release.
            if (belmontEncounters.Count > 0 || cristinaEncounters.Count > 0)
            {
                var completions = system._OnPreCastFinishedQuery;
                if (!completions.IsEmptyIgnoreFilter)
                {
                    var releases = completions.ToComponentDataArray<AbilityPreCastFinishedEvent>(Allocator.Temp);
                    try
                    {
                        foreach (var release in releases)
                        {
                            if (belmontEncounters.TryGetValue(release.Character, out var belmont))
                                belmont.ObserveWhipRelease(release.Ability);
                            foreach (var active in cristinaEncounters.Values)
                                active.ObserveRelicStrike(system.World, release);
                        }
                    }
                    finally
                    {
                        releases.Dispose();
                    }
                }
            }

            var interruptions = system._OnInterruptedQuery.ToComponentDataArray<AbilityInterruptedEvent>(Allocator.Temp);
            try
            {
                for (var index = 0; index < interruptions.Length; index++)
                {
                    var interruption = interruptions[index];
                    // A pending cast is dropped only when the interrupted ability is the one that
                    // was parked. An interruption of some other ability by the same wolf leaves it
                    // waiting.
                    if (!pending.TryGetValue(interruption.Character, out var cast) ||
                        cast.Ability != interruption.Ability)
                    {
                        continue;
                    }

                    pending.Remove(interruption.Character);
                    if (verbose && enabledTypes[(int)cast.Stage.Type])
                    {
                        log.LogInfo($"CAST_INTERROMPIDO wolf={interruption.Character} {StageLabel(cast)}");
                    }
                }
            }
            finally
            {
                interruptions.Dispose();
            }
        }
        catch (Exception exception)
        {
            // A failure in any of the three passes ends the whole call. Arrays already allocated
            // are still disposed by their finally blocks.
            ReportError("cast", exception);
        }
    }

    /// <summary>
    /// First, any dash spawn whose owner is under a Tristan input lock is destroyed, whatever its
    /// prefab. After that, only Dash and FinalDash prefabs owned by a registered wolf and not yet
    /// tracked are considered. Each one is paired with the wolf's pending cast when the stage's
    /// spawn prefab matches and the cast was seen no more than 5 s earlier.
    /// </summary>
    internal void ReadDashSpawns(Spawn_DashSystem system)
    {
        try
        {
            if (!InServer(system.World))
                return;

            var manager = system.EntityManager;
            var spawns = system._SpawnDashQuery.ToEntityArray(Allocator.Temp);
            try
            {
                for (var index = 0; index < spawns.Length; index++)
                {
                    var entity = spawns[index];
                    if (TryRead<EntityOwner>(manager, entity, out var owner) &&
                        IsLockedByTristan(manager, owner.Owner))
                    {
                        manager.DestroyEntity(entity);
                        continue;
                    }
                    var prefab = Prefab(manager, entity);
                    // && binds tighter than ||, so the first two tests together mean "neither dash
                    // prefab".
                    if (prefab != DashCatalog.Dash &&
                        prefab != DashCatalog.FinalDash ||
                        !TryRead<EntityOwner>(manager, entity, out owner) ||
                        !dungeonWolves.Contains(owner.Owner) ||
                        dashes.ContainsKey(entity))
                    {
                        continue;
                    }

                    var now = Stopwatch.GetTimestamp();
                    Cast? cast = null;
                    var link = "sem_cast";
                    if (pending.TryGetValue(owner.Owner, out var candidate))
                    {
                        // 5L * Frequency is five seconds in Stopwatch ticks. A cast observed at 0
                        // s still links to a spawn at 5.0 s but not to one at 5.1 s.
                        if (candidate.Stage.SpawnPrefab == prefab &&
                            now - candidate.ObservedAt <= 5L * Stopwatch.Frequency)
                        {
                            cast = candidate;
                            // The matched cast is used up even when its stage type is disabled. In
                            // that case the spawn is not tracked at all, and it cannot fall back
                            // to the unlinked path.
                            pending.Remove(owner.Owner);
                            if (!enabledTypes[(int)cast.Stage.Type])
                                continue;
                            // The link label is log-only: "criador" when the dash's creator is the
                            // cast ability, "ordem_e_prefab" when only prefab and timing matched,
                            // and "sem_cast" when nothing matched.
                            link = TryRead<EntityCreator>(manager, entity, out var creator) &&
                                creator.Creator.GetEntityOnServer() == cast.Ability
                                ? "criador"
                                : "ordem_e_prefab";
                        }
                    }

                    var target = ReadAggroTarget(manager, owner.Owner);
                    var targetEntity = target.Entity;
                    var targetScope = target.Scope;
                    // If the wolf has no aggro target now, the target recorded at cast time is
                    // used instead.
                    if (targetEntity == Entity.Null && cast != null)
                    {
                        targetScope = cast.Scope;
                        targetEntity = cast.Target;
                    }
                    // A dash with no linked cast is kept only for verbose logging or for a
                    // configured explosion.
                    if (cast == null && !verbose && explosion == null)
                        continue;

                    // A linked dash inherits the cast's dome phase; an unlinked one takes it from
                    // the wolf's health at spawn time.
                    var phase = cast?.DomePhase ?? (
                        TryRead<Health>(manager, owner.Owner, out var spawnHealth) &&
                        InSpecialPhase(spawnHealth));
                    var state = new Dash(owner.Owner, cast, now, targetScope, phase);
                    // TrackPosition records the wolf's position, not the dash entity's. That value
                    // is the fallback explosion origin in ResolveDash.
                    TrackPosition(manager, state);
                    dashes.Add(entity, state);
                    log.LogInfo($"DASH_SPAWN dash={entity} wolf={owner.Owner} prefab={prefab} {StageLabel(cast)} vinculo={link} alvo={targetEntity} escopo={targetScope}");
                }
            }
            finally
            {
                spawns.Dispose();
            }
        }
        catch (Exception exception)
        {
            ReportError("spawn", exception);
        }
    }

    /// <summary>
    /// Records, for each tracked dash, where the first player it damaged was standing. That
    /// position becomes the preferred explosion origin. Damage over time, hits on non-players and
    /// non-finite positions are ignored, and later hits never overwrite the first one.
    /// </summary>
    internal void ReadLandedDamage(StatChangeSystem system)
    {
        try
        {
            if (!InServer(system.World) || dashes.Count == 0)
                return;

            var manager = system.EntityManager;
            var events = system._DamageTakenEventQuery.ToComponentDataArray<DamageTakenEvent>(Allocator.Temp);
            try
            {
                for (var index = 0; index < events.Length; index++)
                {
                    var damage = events[index];
                    if (damage.IsDoT || !IsPlayer(manager, damage.Entity) ||
                        !TryRead<Translation>(
                            manager,
                            damage.Entity,
                            out var victimPosition) ||
                        !math.all(math.isfinite(victimPosition.Value)))
                    {
                        continue;
                    }

                    // The damage source is traced back to a tracked dash through up to four owner
                    // or creator links. Entity.Null comes back when none is found, and the
                    // dictionary lookup then fails.
                    var dash = FindDashSource(manager, damage.Source, 4);
                    if (!dashes.TryGetValue(dash, out var state) || state.Resolved ||
                        state.ImpactPosition != null)
                    {
                        continue;
                    }

                    state.ImpactPosition = victimPosition.Value;
                    log.LogInfo($"DASH_DANO_CONFIRMADO dash={dash} jogador={damage.Entity} origem={damage.Source}");
                }
            }
            finally
            {
                events.Dispose();
            }
        }
        catch (Exception exception)
        {
            ReportError("dano confirmado", exception);
        }
    }

    /// <summary>
    /// Searches depth-first, owner before creator, for a tracked dash entity. The search stops at a
    /// registered wolf, so damage whose chain passes through the wolf itself is never credited to
    /// one of its dashes. It has no check for links to itself; the hop counter alone bounds the
    /// search.
    /// </summary>
    private Entity FindDashSource(EntityManager manager, Entity source, int linksLeft)
    {
        if (source == Entity.Null)
            return Entity.Null;
        if (dashes.ContainsKey(source))
            return source;
        if (linksLeft == 0 || dungeonWolves.Contains(source))
            return Entity.Null;

        if (TryRead<EntityOwner>(manager, source, out var owner))
        {
            var found = FindDashSource(manager, owner.Owner, linksLeft - 1);
            if (found != Entity.Null)
                return found;
        }
        if (!TryRead<EntityCreator>(manager, source, out var creator))
            return Entity.Null;
        return FindDashSource(manager, creator.Creator.GetEntityOnServer(), linksLeft - 1);
    }

    /// <summary>
    /// Counts each player once per dash when the game reports a hit consumed on a tracked dash. The
    /// event's owner must be the dash's wolf and its source must be a player. Each new consumer is
    /// passed to Correlate.
    /// </summary>
    internal void ReadConsumedEvents(CreateGameplayEventOnOwnerSpellHitConsumedSystem system)
    {
        try
        {
            if (!InServer(system.World) || dashes.Count == 0)
                return;

            var manager = system.EntityManager;
            // This query is built on every call and disposed in its own finally, like the event
            // array it produces.
            var query = manager.CreateEntityQuery(ComponentType.ReadOnly<EntityHitConsumedEvent>());
            try
            {
                var events = query.ToComponentDataArray<EntityHitConsumedEvent>(Allocator.Temp);
                try
                {
                    for (var index = 0; index < events.Length; index++)
                    {
                        var consumed = events[index];
                        if (!dashes.TryGetValue(consumed.Entity, out var dash) ||
                            consumed.EntityOwner != dash.Owner ||
                            !IsPlayer(manager, consumed.Source) ||
                            !dash.NativeConsumers.Add(consumed.Source))
                        {
                            continue;
                        }

                        log.LogInfo($"CONSUMO_NATIVO dash={consumed.Entity} wolf={consumed.EntityOwner} jogador={consumed.Source} destroyed={consumed.Destroyed} {StageLabel(dash.Cast)}");
                        Correlate(consumed.Entity, dash, consumed.Source);
                    }
                }
                finally
                {
                    events.Dispose();
                }
            }
            finally
            {
                query.Dispose();
            }
        }
        catch (Exception exception)
        {
            ReportError("consumo nativo", exception);
        }
    }

    /// <summary>
    /// Scans player buffs whose prefab is listed in DashCatalog.Defenses and whose spells-consumed
    /// buffer names a tracked dash. For each such dash it records the defense against that player,
    /// keeping only the first defense per player. Any recorded defense later cancels the dash's
    /// explosion in ResolveDash.
    /// </summary>
    internal void ReadDefenseBuffers(HitCastColliderProcessSystem_Recursive system)
    {
        try
        {
            if (!InServer(system.World) || dashes.Count == 0)
                return;

            var manager = system.EntityManager;
            var query = manager.CreateEntityQuery(
                ComponentType.ReadOnly<PrefabGUID>(),
                ComponentType.ReadOnly<Buff>(),
                ComponentType.ReadOnly<CreateGameplayEventsOnHitConsume_SpellsConsumed>());
            try
            {
                var buffs = query.ToEntityArray(Allocator.Temp);
                try
                {
                    for (var index = 0; index < buffs.Length; index++)
                    {
                        var buff = buffs[index];
                        if (!DashCatalog.Defenses.TryGetValue(
                            Prefab(manager, buff),
                            out var defense)) {
                            continue;
                        }
                        var target = manager.GetComponentData<Buff>(buff).Target;
                        if (!IsPlayer(manager, target))
                            continue;
                        var buffer = manager.GetBuffer<CreateGameplayEventsOnHitConsume_SpellsConsumed>(buff, true);
                        for (var slot = 0; slot < buffer.Length; slot++)
                        {
                            var dashEntity = buffer[slot].SpellSource;
                            if (!dashes.TryGetValue(dashEntity, out var dash) ||
                                !dash.Defenses.TryAdd(target, defense)) {
                                continue;
                            }
                            log.LogInfo($"BLOQUEIO_CONFIRMADO dash={dashEntity} jogador={target} defesa={defense} fonte=buffer_nativo {StageLabel(dash.Cast)} escopo={dash.Scope}");
                            // Correlate is called from both this hook and ReadConsumedEvents, so
                            // whichever half of the evidence arrives second writes the combined
                            // log line.
                            Correlate(dashEntity, dash, target);
                        }
                    }
                }
                finally
                {
                    buffs.Dispose();
                }
            }
            finally
            {
                query.Dispose();
            }
            // Collision logging runs only in verbose mode and only after the buffer scan
            // succeeded.
            if (verbose)
                RecordCollisions(manager);
        }
        catch (Exception exception)
        {
            ReportError("buffers de defesa", exception);
        }
    }

    /// <summary>
    /// Runs at most once every 50 ms (Frequency / 20 ticks). nextSweep is advanced only after
    /// InServer accepts the world, so calls from other worlds do not delay the next server sweep.
    /// The Angel restraint expiry and the Jade mine sweep run before the empty check; everything
    /// after it is skipped when no collection has entries.
    /// </summary>
    internal void Update(ComponentSystemGroup system)
    {
        var now = Stopwatch.GetTimestamp();
        if (now < nextSweep)
            return;
        try
        {
            if (!InServer(system.World))
                return;
            nextSweep = now + Stopwatch.Frequency / 20L;
            var manager = system.EntityManager;
            foreach (var wave in angelWaves.Values)
                wave.ExpireSentenceRestraint(manager, now / (double)Stopwatch.Frequency);
            SweepJadeMines(system.World, now);
            if (dungeonBossStats.Count == 0 && meredithBeams.Count == 0 && angelWaves.Count == 0 &&
                tristanEncounters.Count == 0 && jadeEncounters.Count == 0 &&
                belmontEncounters.Count == 0 && cristinaEncounters.Count == 0 &&
                !paladinBeam.HasMembers && holyUnits.Count == 0 &&
                dashes.Count == 0 && pending.Count == 0 &&
                explosion?.HasActive != true)
            {
                return;
            }
            // Holy units are pruned on every sweep, so BlockHolyFriendlyFire never keeps
            // protecting a destroyed entity.
            holyUnits.RemoveWhere(unit => !manager.Exists(unit));
            if (dungeonRooms.Count > 0)
                ObserveRoomResets(system.World, now / (double)Stopwatch.Frequency);
            // Attempt detection runs for every stat-tracked boss, and for Angel bosses without
            // stats, so an Angel boss is never checked twice in one sweep.
            foreach (var boss in dungeonBossStats.Keys)
                ObserveDungeonAttempt(system.World, boss);
            foreach (var boss in angelWaves.Keys)
            {
                if (!dungeonBossStats.ContainsKey(boss))
                    ObserveDungeonAttempt(system.World, boss);
            }
            explosion?.Update(system.World);
            paladinBeam.Update(system.World, now / (double)Stopwatch.Frequency);

            // Dash lifecycle: a dash ends when its entity or its wolf is gone or when its
            // DestroyState is no longer Live. It is resolved 0.2 s later, which leaves time for
            // late damage and defense events. It is dropped 2 s after ending, or 8 s after
            // starting in any case.
            foreach (var pair in dashes)
            {
                var dash = pair.Value;
                if (dash.Ended == 0)
                {
                    TrackPosition(manager, dash);
                    if (!manager.Exists(pair.Key) || !manager.Exists(dash.Owner) ||
                        TryRead<DestroyState>(manager, pair.Key, out var state) &&
                        state.Value != DestroyStateEnum.Live)
                    {
                        dash.Ended = now;
                        log.LogInfo($"DASH_FIM_OBSERVADO dash={pair.Key} {StageLabel(dash.Cast)} bloqueios_confirmados={dash.Defenses.Count} consumidores_evento={dash.NativeConsumers.Count} colisoes_observadas={dash.Collisions.Count}");
                    }
                }

                // Example: a dash that ends at 1.0 s is resolved on the first sweep at or after
                // 1.2 s and removed on the first sweep after 3.0 s. A dash that never ends is
                // removed at 8 s without ever being resolved.
                if (!dash.Resolved && dash.Ended != 0 &&
                    now - dash.Ended >= Stopwatch.Frequency / 5L)
                {
                    ResolveDash(system.World, pair.Key, dash);
                }
                if ((dash.Ended != 0 &&
                    now - dash.Ended > 2L * Stopwatch.Frequency) ||
                    (now - dash.Started > 8L * Stopwatch.Frequency))
                {
                    expired.Add(pair.Key);
                }
            }
            // Removals go through the shared `expired` list because changing a dictionary while
            // iterating it throws; the list is cleared right after each use.
            foreach (var entity in expired)
                dashes.Remove(entity);
            expired.Clear();

            // Casts whose wolf is gone, or that are older than the same 5 s window ReadDashSpawns
            // accepts, can no longer link and are dropped.
            foreach (var pair in pending)
            {
                if (!manager.Exists(pair.Key) ||
                    now - pair.Value.ObservedAt > 5L * Stopwatch.Frequency)
                {
                    expired.Add(pair.Key);
                }
            }
            foreach (var entity in expired)
                pending.Remove(entity);
            expired.Clear();

            // A boss that no longer exists, or that is dead, is dropped from stats, phase
            // protection, rooms, wolves and initialization. A boss without a Health component
            // stays tracked and is simply skipped.
            foreach (var pair in dungeonBossStats)
            {
                var (boss, (maximumHealth, level)) = pair;
                if (!manager.Exists(boss))
                {
                    expired.Add(boss);
                    continue;
                }
                if (!TryRead<Health>(manager, boss, out var health))
                    continue;
                if (health.IsDead)
                {
                    expired.Add(boss);
                    continue;
                }
                // Level and health are set again only after the spawn tag is gone and health is
                // positive. `firstPass` is true only on the first pass after registration, which
                // lets SetHealth treat that pass as initial setup. Later passes rewrite health
                // only when the maximum has drifted from the configured value.
                if (!manager.HasComponent<SpawnTag>(boss) &&
                    health.MaxHealth.Value > 0f && health.Value > 0f)
                {
                    var firstPass = initializingBosses.Remove(boss);
                    DungeonBossHealth.SetLevel(manager, boss, level);
                    if (maximumHealth > 0 && health.MaxHealth.Value != maximumHealth)
                        DungeonBossHealth.SetHealth(manager, boss, health, maximumHealth, firstPass);
                }
            }
            foreach (var boss in expired)
            {
                dungeonBossStats.Remove(boss);
                phaseProtection.Remove(boss);
                dungeonRooms.Remove(boss);
                dungeonWolves.Remove(boss);
                initializingBosses.Remove(boss);
            }
            expired.Clear();
            // A beam keeps updating after its boss has left the stats and is removed only once it
            // also reports inactive.
            foreach (var pair in meredithBeams)
            {
                var boss = pair.Key;
                var beam = pair.Value;
                beam.Update(system.World, boss, now);
                if (!beam.IsActive && !dungeonBossStats.ContainsKey(boss))
                    expired.Add(boss);
            }
            foreach (var boss in expired)
                meredithBeams.Remove(boss);
            expired.Clear();
            // Each Angel wave drops itself by returning false. An exception resets the attempt but
            // keeps the wave, so it is tried again on the next sweep.
            foreach (var pair in angelWaves)
            {
                var boss = pair.Key;
                var wave = pair.Value;
                try
                {
                    if (!wave.Update(system.World, boss, now / (double)Stopwatch.Frequency))
                        expired.Add(boss);
                }
                catch (Exception exception)
                {
                    ReportError("mecânica do Anjo", exception);
                    wave.ResetAttempt(manager);
                }
            }
            foreach (var boss in expired)
                angelWaves.Remove(boss);
            expired.Clear();
            // The Tristan and Jade encounters receive their damage flags. An exception cancels the
            // encounter but leaves it registered, so it runs again next sweep.
            foreach (var pair in tristanEncounters)
            {
                var boss = pair.Key;
                var encounter = pair.Value;
                try
                {
                    if (!encounter.Update(
                        system.World,
                        boss,
                        now / (double)Stopwatch.Frequency,
                        tristanDamage))
                    {
                        expired.Add(boss);
                    }
                }
                catch (Exception exception)
                {
                    encounter.Cancel(system.World, boss);
                    ReportError("mecânica do Tristan", exception);
                }
            }
            foreach (var boss in expired)
                tristanEncounters.Remove(boss);
            expired.Clear();
            foreach (var pair in jadeEncounters)
            {
                var boss = pair.Key;
                var encounter = pair.Value;
                try
                {
                    if (!encounter.Update(
                        system.World,
                        boss,
                        now / (double)Stopwatch.Frequency,
                        jadeDamage))
                    {
                        expired.Add(boss);
                    }
                }
                catch (Exception exception)
                {
                    encounter.Cancel(system.World, boss);
                    ReportError("mecânica da Jade", exception);
                }
            }
            foreach (var boss in expired)
                jadeEncounters.Remove(boss);
            expired.Clear();

            foreach (var pair in belmontEncounters)
            {
                var boss = pair.Key;
                var encounter = pair.Value;
                try
                {
                    if (!encounter.Update(system.World, boss, now / (double)Stopwatch.Frequency))
                        expired.Add(boss);
                }
                catch (Exception exception)
                {
                    ReportError("mecânica do Belmont", exception);
                    encounter.Cancel(system.World, boss);
                }
            }
            foreach (var boss in expired)
                belmontEncounters.Remove(boss);
            expired.Clear();

            // Unlike the other encounters, a Cristina encounter that throws is reset and also
            // removed, so it is not tried again.
            foreach (var pair in cristinaEncounters)
            {
                var boss = pair.Key;
                var encounter = pair.Value;
                try
                {
                    if (!encounter.Update(system.World, boss, now / (double)Stopwatch.Frequency, true))
                        expired.Add(boss);
                }
                catch (Exception exception)
                {
                    encounter.Reset(manager, boss);
                    ReportError("mecânica da Cristina", exception);
                    expired.Add(boss);
                }
            }
            foreach (var boss in expired)
                cristinaEncounters.Remove(boss);
            expired.Clear();
        }
        catch (Exception exception)
        {
            // Clearing here keeps a partly filled removal list from carrying stale entities into
            // the next sweep.
            expired.Clear();
            ReportError("ciclo da investida", exception);
        }
    }

    /// <summary>
    /// True when any Tristan encounter currently blocks execution input for this entity. The time
    /// is given in seconds.
    /// </summary>
    private bool IsLockedByTristan(EntityManager manager, Entity player)
    {
        var now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        foreach (var pair in tristanEncounters)
        {
            if (pair.Value.BlocksExecutionInput(manager, pair.Key, player, now))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a list of living, non-Dead players that TristanEncounter.TryReadPlayerUser accepts,
    /// together with their positions. Each spawned, living room boss is then asked whether its
    /// attempt should reset. The list is a reused field and is cleared at the start of every call.
    /// </summary>
    private void ObserveRoomResets(World world, double now)
    {
        var manager = world.EntityManager;
        livingPlayers.Clear();
        var players = manager.CreateEntityQuery(
            ComponentType.ReadOnly<PlayerCharacter>(),
            ComponentType.ReadOnly<Health>(),
            ComponentType.ReadOnly<Translation>());
        try
        {
            var entities = players.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (var entity in entities)
                {
                    var playerHealth = manager.GetComponentData<Health>(entity);
                    if (!playerHealth.IsDead && playerHealth.Value > 0f &&
                        !manager.HasComponent<Dead>(entity) &&
                        TristanEncounter.TryReadPlayerUser(manager, entity, out _))
                    {
                        livingPlayers.Add((entity, manager.GetComponentData<Translation>(entity).Value));
                    }
                }
            }
            finally
            {
                entities.Dispose();
            }
        }
        finally
        {
            players.Dispose();
        }

        foreach (var pair in dungeonRooms)
        {
            var boss = pair.Key;
            var room = pair.Value;
            if (!TryRead<Health>(manager, boss, out var health) ||
                health.IsDead || health.Value <= 0f ||
                health.MaxHealth.Value <= 0f ||
                manager.HasComponent<SpawnTag>(boss))
            {
                continue;
            }

            // Any reason other than None resets every mechanic tied to this boss. That includes
            // destroying the wolf's dash entities and restoring the boss.
            var reason = room.Observe(manager, boss, health, livingPlayers, now);
            if (reason == DungeonRoomAttempt.ResetReason.None)
                continue;

            phaseProtection.Reset(boss);
            if (angelWaves.TryGetValue(boss, out var wave))
                wave.ResetAttempt(manager);
            if (tristanEncounters.TryGetValue(boss, out var tristan))
                tristan.Cancel(world, boss);
            if (jadeEncounters.TryGetValue(boss, out var jade))
                jade.ResetAttempt(world, boss);
            if (belmontEncounters.TryGetValue(boss, out var belmont))
                belmont.ResetAttempt(world, boss);
            if (cristinaEncounters.TryGetValue(boss, out var cristina))
                cristina.Reset(manager, boss);
            if (meredithBeams.TryGetValue(boss, out var beam))
                beam.CancelAttempt(manager);
            if (dungeonWolves.Contains(boss))
                ResetWolfAttempt(world, boss, true);
            room.RecoverBoss(world, boss, health);
            // Removing the wounded record stops ObserveDungeonAttempt from treating this same
            // recovery as a second reset.
            woundedBosses.Remove(boss);
            log.LogInfo($"DG_SALA_REINICIO chefe={boss} motivo={reason} vida={health.MaxHealth.Value}");
        }
    }

    /// <summary>
    /// Detects an attempt that ended through health returning to full. Bosses with both an Angel
    /// wave and a room are skipped, because ObserveRoomResets handles them. While the boss is
    /// wounded, each sweep records whether it has a live, connected player target.
    /// </summary>
    private void ObserveDungeonAttempt(World world, Entity boss)
    {
        if (angelWaves.ContainsKey(boss) && dungeonRooms.ContainsKey(boss))
            return;

        var manager = world.EntityManager;
        if (!TryRead<Health>(manager, boss, out var health) ||
            health.IsDead || health.Value <= 0f)
        {
            woundedBosses.Remove(boss);
            return;
        }
        if (manager.HasComponent<SpawnTag>(boss) || health.MaxHealth.Value <= 0f)
            return;

        if (health.Value < health.MaxHealth.Value)
        {
            woundedBosses[boss] = HasLivePlayerTarget(manager, boss);
            return;
        }
        // The record is consumed here either way. A reset happens when no live target was seen
        // while wounded, or when one was seen but is gone now. Example: a boss wounded while
        // targeting a connected player is back at full after that player left, so hadTarget is
        // true, the live check is false, and the attempt resets.
        if (!woundedBosses.Remove(boss, out var hadTarget) ||
            hadTarget && HasLivePlayerTarget(manager, boss))
        {
            return;
        }

        // This lighter reset leaves the Tristan, Jade and Belmont encounters alone, uses the
        // beam's ResetAttempt rather than CancelAttempt, and keeps the wolf's dash entities alive.
        phaseProtection.Reset(boss);
        if (angelWaves.TryGetValue(boss, out var wave))
            wave.ResetAttempt(manager);
        if (cristinaEncounters.TryGetValue(boss, out var cristina))
            cristina.Reset(manager, boss);
        if (meredithBeams.TryGetValue(boss, out var beam))
            beam.ResetAttempt();
        if (dungeonWolves.Contains(boss))
            ResetWolfAttempt(world, boss, false);
        log.LogInfo($"DG_TENTATIVA_REINICIADA chefe={boss} vida={health.Value}/{health.MaxHealth.Value}");
    }

    /// <summary>
    /// Drops the wolf's pending cast and every tracked dash it owns. With destroyDashes set, the
    /// dash entities themselves are also destroyed through TristanSignal.Destroy. The explosion
    /// state for this boss is reset either way.
    /// </summary>
    private void ResetWolfAttempt(World world, Entity boss, bool destroyDashes)
    {
        pending.Remove(boss);
        foreach (var pair in dashes)
        {
            var entity = pair.Key;
            var dash = pair.Value;
            if (dash.Owner != boss)
                continue;
            if (destroyDashes)
                TristanSignal.Destroy(world.EntityManager, entity);
            expired.Add(entity);
        }
        foreach (var entity in expired)
            dashes.Remove(entity);
        expired.Clear();
        explosion?.ResetAttempt(world, boss);
    }

    /// <summary>
    /// True only when the aggro target is a living player character whose User entity is connected.
    /// </summary>
    private static bool HasLivePlayerTarget(EntityManager manager, Entity boss)
    {
        if (!TryRead<AggroConsumer>(manager, boss, out var aggro))
            return false;
        var target = aggro.AggroTarget.GetEntityOnServer();
        return TryRead<PlayerCharacter>(manager, target, out var player) &&
            TryRead<Health>(manager, target, out var health) &&
            !health.IsDead && health.Value > 0f &&
            TryRead<User>(manager, player.UserEntity, out var user) &&
            user.IsConnected;
    }

    /// <summary>
    /// Resolved is set first, so a dash is resolved exactly once even when an explosion does not
    /// follow. An explosion needs all of the following: an explosion configured, a dash in the dome
    /// phase, no recorded defense, a known position, and a wolf that is still registered and alive.
    /// </summary>
    private void ResolveDash(World world, Entity entity, Dash dash)
    {
        dash.Resolved = true;
        if (explosion == null || !dash.DomePhase)
            return;
        if (dash.Defenses.Count > 0)
        {
            log.LogInfo($"EXPLOSAO_CANCELADA dash={entity} motivo=bloqueio");
            return;
        }
        // The impact position is preferred over the wolf's last tracked position. The pattern
        // fails only when both are null.
        if ((dash.ImpactPosition ?? dash.LastPosition) is not float3 origin)
        {
            log.LogWarning($"EXPLOSAO_CANCELADA dash={entity} motivo=posicao_indisponivel");
            return;
        }
        var manager = world.EntityManager;
        if (!dungeonWolves.Contains(dash.Owner) ||
            !TryRead<Health>(manager, dash.Owner, out var bossHealth) ||
            bossHealth.IsDead || bossHealth.Value <= 0f)
        {
            return;
        }
        explosion.Trigger(world, dash.Owner, origin, entity);
    }

    /// <summary>
    /// Non-finite positions are ignored, so LastPosition keeps the last good value instead of being
    /// overwritten with NaN.
    /// </summary>
    private static void TrackPosition(EntityManager manager, Dash dash)
    {
        if (TryRead<Translation>(manager, dash.Owner, out var position) &&
            math.all(math.isfinite(position.Value)))
        {
            dash.LastPosition = position.Value;
        }
    }

    /// <summary>
    /// True at or below half of maximum health. With a maximum of 1000, a value of 500 is in the
    /// phase and 501 is not. A value of 0, a dead unit, or a maximum that is non-finite or not
    /// positive is never in the phase.
    /// </summary>
    internal static bool InSpecialPhase(Health health)
    {
        var maximum = health.MaxHealth.Value;
        return !health.IsDead &&
            math.isfinite(maximum) &&
            maximum > 0f &&
            health.Value > 0f &&
            health.Value <= maximum * 0.5f;
    }

    /// <summary>
    /// Instantiates the server game manager's networked sequence entity and points it at the wolf
    /// with the howl sequence, placing it at the wolf's position and rotation. Returns false
    /// without creating anything when the mapper, a finite wolf position or the template entity is
    /// missing.
    /// </summary>
    private bool PlayHowl(World world, Entity wolf)
    {
        var manager = world.EntityManager;
        var entity = Entity.Null;
        try
        {
            var mapper = world.GetExistingSystemManaged<ServerScriptMapper>();
            if (mapper == null ||
                !TryRead<Translation>(manager, wolf, out var position) ||
                !math.all(math.isfinite(position.Value)))
            {
                return false;
            }

            var sequence = mapper.GetServerGameManager()._NetworkedSequence;
            if (sequence == Entity.Null || !manager.Exists(sequence))
                return false;

            entity = manager.Instantiate(sequence);
            manager.SetComponentData(entity, new SpawnSequenceForEntity
            {
                SequenceGuid = new SequenceGUID(WolfHowlSequenceGuid),
                Target = new NetworkedEntity(false, wolf),
                Scale = 1f
            });
            manager.SetComponentData(entity, position);
            if (TryRead<Rotation>(manager, wolf, out var rotation))
                manager.SetComponentData(entity, rotation);
            return true;
        }
        catch (Exception exception)
        {
            // If an exception occurs after instantiation, the half-configured entity is removed
            // through a destroy event, so no broken sequence entity is left behind.
            if (entity != Entity.Null && manager.Exists(entity))
            {
                DestroyUtility.CreateDestroyEvent(
                    manager,
                    entity,
                    DestroyReason.Default,
                    DestroyDebugReason.None);
            }
            ReportError("uivo", exception);
            return false;
        }
    }

    /// <summary>
    /// Returns the wolf's aggro target and a log label naming its kind, or Entity.Null and
    /// "SEM_ALVO_OBSERVADO" when there is none or it no longer exists.
    /// </summary>
    private static (Entity Entity, string Scope) ReadAggroTarget(EntityManager manager, Entity wolf)
    {
        if (TryRead<AggroConsumer>(manager, wolf, out var aggro))
        {
            var target = aggro.AggroTarget.GetEntityOnServer();
            if (target != Entity.Null && manager.Exists(target))
                return (target, IsPlayer(manager, target) ? "AGGRO_JOGADOR" : "AGGRO_NPC");
        }
        return (Entity.Null, "SEM_ALVO_OBSERVADO");
    }

    /// <summary>
    /// Logs each player found in a dash's HitTrigger buffer once per dash. Dashes whose entity is
    /// gone or that have no buffer are skipped.
    /// </summary>
    private void RecordCollisions(EntityManager manager)
    {
        foreach (var pair in dashes)
        {
            if (!manager.Exists(pair.Key) || !manager.HasBuffer<HitTrigger>(pair.Key))
                continue;
            var triggers = manager.GetBuffer<HitTrigger>(pair.Key, true);
            for (var index = 0; index < triggers.Length; index++)
            {
                var trigger = triggers[index];
                if (!IsPlayer(manager, trigger.Target) || !pair.Value.Collisions.Add(trigger.Target))
                    continue;
                log.LogInfo($"COLISAO_OBSERVADA dash={pair.Key} jogador={trigger.Target} ignore={trigger.Ignore} castIndex={trigger.CastIndex}");
            }
        }
    }

    /// <summary>
    /// Writes the combined log line once per player, only after both a native consume and a defense
    /// have been recorded for that player on this dash.
    /// </summary>
    private void Correlate(Entity entity, Dash dash, Entity player)
    {
        if (!dash.NativeConsumers.Contains(player) ||
            !dash.Defenses.TryGetValue(player, out var defense) ||
            !dash.Reported.Add(player))
        {
            return;
        }
        log.LogInfo($"BLOQUEIO_CORRELACIONADO dash={entity} jogador={player} defesa={defense} {StageLabel(dash.Cast)} escopo={dash.Scope}");
    }

    /// <summary>
    /// Anything that is not a created world named "Server" is rejected. worldSequence starts as
    /// null, so the first accepted world always triggers the reset below. After that, every change
    /// of sequence number discards all state tied to the old world's entities.
    /// </summary>
    private bool InServer(World world)
    {
        if (world == null || !world.IsCreated || world.Name != "Server")
            return false;
        if (worldSequence != world.SequenceNumber)
        {
            worldSequence = world.SequenceNumber;
            pending.Clear();
            dashes.Clear();
            dungeonWolves.Clear();
            dungeonBossStats.Clear();
            phaseProtection.Clear();
            dungeonRooms.Clear();
            meredithBeams.Clear();
            angelWaves.Clear();
            tristanEncounters.Clear();
            jadeEncounters.Clear();
            belmontEncounters.Clear();
            cristinaEncounters.Clear();
            nextJadeMineSweep = 0L;
            woundedBosses.Clear();
            paladinBeam.Clear();
            holyUnits.Clear();
            initializingBosses.Clear();
            expired.Clear();
            explosion?.Clear();
            log.LogInfo("Mundo ECS do servidor identificado.");
        }
        return true;
    }

    /// <summary>
    /// The encounter is removed before Cancel runs, so it stays removed even if Cancel throws.
    /// </summary>
    internal void FinishJadeOnDeath(World world, Entity boss)
    {
        if (!jadeEncounters.Remove(boss, out var encounter))
            return;
        try
        {
            encounter.Cancel(world, boss);
        }
        catch (Exception exception)
        {
            ReportError("limpeza da Jade após morte", exception);
        }
    }

    /// <summary>
    /// Runs at most every two seconds, and only once the server bootstrap reports it is
    /// initialized. Until then the timer is not advanced, so each Update checks again.
    /// </summary>
    private void SweepJadeMines(World world, long now)
    {
        if (now < nextJadeMineSweep)
            return;
        var bootstrap = world.GetExistingSystemManaged<ServerBootstrapSystem>();
        if (bootstrap == null || !bootstrap.ServerIsInitialized)
            return;

        nextJadeMineSweep = now + Stopwatch.Frequency * 2L;
        PurgeOrphanedJadeMines(world.EntityManager);
    }

    /// <summary>
    /// Two kinds of entity are removed. Native mine entities that no tracked Jade encounter owns
    /// are despawned when they lie near the mine arena and either their lifetime is unmanaged or
    /// their owner is dead. Networked sequence entities that match the Tristan leap signature
    /// exactly are destroyed.
    /// </summary>
    private void PurgeOrphanedJadeMines(EntityManager manager)
    {
        var query = manager.CreateEntityQuery(new EntityQueryDesc
        {
            Options = EntityQueryOptions.IncludeMetaChunks,
            All = new[]
            {
                ComponentType.ReadOnly<PrefabGUID>(),
                ComponentType.ReadOnly<LifeTime>()
            }
        });
        var entities = query.ToEntityArray(Allocator.Temp);
        var removed = 0;
        try
        {
            foreach (var entity in entities)
            {
                var prefab = manager.GetComponentData<PrefabGUID>(entity).GuidHash;
                if (prefab == JadeEncounter.NativeMinePrefab)
                {
                    // Without an EntityOwner the owner is Entity.Null. TryRead then fails, so the
                    // mine counts as having a dead owner.
                    EntityOwner data = default;
                    var owner = manager.TryGetComponentData<EntityOwner>(entity, ref data)
                        ? data.Owner
                        : Entity.Null;
                    var ownerAlive = TryRead<Health>(manager, owner, out var health) &&
                        !health.IsDead && health.Value > 0f &&
                        !manager.HasComponent<Dead>(owner);
                    // A mine is kept when its owner is alive and that owner's encounter lists this
                    // exact mine.
                    if (ownerAlive &&
                        jadeEncounters.TryGetValue(owner, out var tracked) &&
                        tracked.HasMine(entity))
                    {
                        continue;
                    }

                    var lifetime = manager.GetComponentData<LifeTime>(entity);
                    // Unmanaged means the lifetime has no end action, no positive duration and no
                    // hit collider cast.
                    var unmanagedLifetime =
                        lifetime.EndAction == LifeTimeEndAction.None &&
                        lifetime.Duration <= 0f &&
                        !manager.HasComponent<HitColliderCast>(entity);
                    if (TryRead<Translation>(manager, entity, out var position) &&
                        JadeEncounter.NearMineArena(position.Value) &&
                        (unmanagedLifetime || !ownerAlive) &&
                        JadeEncounter.DespawnMine(manager, entity))
                    {
                        removed++;
                    }
                    // This continue keeps mine entities away from the sequence test below, whether
                    // or not they were removed.
                    continue;
                }
                if (prefab != DomeProtocol.NetworkedSequencePrefab)
                    continue;

                var effectLifetime = manager.GetComponentData<LifeTime>(entity);
                // All five conditions must hold: no end action, a duration within 0.001 of 7.21, a
                // readable spawn sequence, zero scale and the leap sequence GUID.
                if (effectLifetime.EndAction != LifeTimeEndAction.None ||
                    Math.Abs(effectLifetime.Duration - 7.21f) > 0.001f ||
                    !TryRead<SpawnSequenceForEntity>(manager, entity, out var spawn) ||
                    spawn.Scale != 0f ||
                    spawn.SequenceGuid.GuidHash != TristanSignal.LeapSequence)
                {
                    continue;
                }
                manager.DestroyEntity(entity);
                removed++;
            }
        }
        finally
        {
            entities.Dispose();
            query.Dispose();
        }
        if (removed != 0)
            log.LogInfo($"JADE_MINAS_LIMPEZA órfãs_removidas={removed}");
    }

    /// <summary>
    /// Returns false, with the value set to default, for Entity.Null, for an entity that no longer
    /// exists, or when the component is missing.
    /// </summary>
    private static bool TryRead<T>(EntityManager manager, Entity entity, out T value)
        where T : struct
    {
        value = default;
        return entity != Entity.Null && manager.Exists(entity) &&
            manager.TryGetComponentData(entity, ref value);
    }

    /// <summary>
    /// Returns 0 when the entity has no PrefabGUID, so 0 serves as the "unknown" id in the catalog
    /// lookups.
    /// </summary>
    private static int Prefab(EntityManager manager, Entity entity)
    {
        return TryRead<PrefabGUID>(manager, entity, out var prefab)
            ? prefab.GuidHash
            : 0;
    }

    private static bool IsPlayer(EntityManager manager, Entity entity)
    {
        return entity != Entity.Null && manager.Exists(entity) &&
            manager.HasComponent<PlayerCharacter>(entity);
    }

    /// <summary>
    /// Formats type and segment/count for log lines, or an undetermined marker for dashes with no
    /// linked cast.
    /// </summary>
    private static string StageLabel(Cast? cast)
    {
        return cast == null
            ? "sequencia=indeterminada"
            : $"{cast.Stage.Type} {cast.Stage.Segment}/{cast.Stage.Count}";
    }

    /// <summary>
    /// Only the first failure per hook name is logged for the life of this instance, because
    /// `errors` is not cleared when the world changes.
    /// </summary>
    private void ReportError(string hook, Exception error)
    {
        if (errors.Add(hook))
            log.LogError($"Falha no diagnóstico de {hook}: {error}");
    }

    /// <summary>
    /// Sequence GUID hash passed to SequenceGUID when PlayHowl spawns the sequence entity.
    /// </summary>
    private const int WolfHowlSequenceGuid = -512646553;

    private readonly ManualLogSource log;
    private readonly bool verbose;
    private readonly bool[] enabledTypes;
    private readonly DashExplosion? explosion;
    private readonly PaladinBeam paladinBeam;
    private readonly DungeonPhaseProtection phaseProtection;
    private readonly bool tristanDamage;
    private readonly bool jadeDamage;
    /// <summary>
    /// The SequenceNumber of the server world InServer last accepted; null until the first one.
    /// </summary>
    private ulong? worldSequence;
    /// <summary>
    /// Stopwatch tick at which Update may sweep again.
    /// </summary>
    private long nextSweep;
    private long nextJadeMineSweep;
    private readonly HashSet<Entity> holyUnits = [];
    private readonly HashSet<Entity> dungeonWolves = [];
    /// <summary>
    /// The configured maximum health and level per boss, which Update reapplies as long as the boss
    /// lives.
    /// </summary>
    private readonly Dictionary<Entity, (int MaximumHealth, int Level)> dungeonBossStats = [];
    private readonly Dictionary<Entity, DungeonRoomAttempt> dungeonRooms = [];
    /// <summary>
    /// Scratch list refilled by ObserveRoomResets on each call and handed to every room's Observe.
    /// </summary>
    private readonly List<(Entity Entity, float3 Position)> livingPlayers = [];
    private readonly Dictionary<Entity, MeredithBeam> meredithBeams = [];
    private readonly Dictionary<Entity, AngelWave> angelWaves = [];
    private readonly Dictionary<Entity, TristanEncounter> tristanEncounters = [];
    private readonly Dictionary<Entity, JadeEncounter> jadeEncounters = [];
    private readonly Dictionary<Entity, BelmontEncounter> belmontEncounters = [];
    private readonly Dictionary<Entity, CristinaEncounter> cristinaEncounters = [];
    /// <summary>
    /// Bosses seen below full health, mapped to whether they had a live, connected player target at
    /// that moment.
    /// </summary>
    private readonly Dictionary<Entity, bool> woundedBosses = [];
    private readonly HashSet<Entity> initializingBosses = [];
    /// <summary>
    /// At most one cast per wolf, waiting to be paired with its dash spawn; keyed by the wolf
    /// entity.
    /// </summary>
    private readonly Dictionary<Entity, Cast> pending = [];
    /// <summary>
    /// Tracked dashes keyed by the dash entity; each value holds the wolf that owns it.
    /// </summary>
    private readonly Dictionary<Entity, Dash> dashes = [];
    /// <summary>
    /// Shared scratch list for removals after iteration; every use must leave it empty.
    /// </summary>
    private readonly List<Entity> expired = [];
    private readonly HashSet<string> errors = [];

    /// <summary>
    /// GameTime is the game's cast time, used to spot duplicate events. ObservedAt is in Stopwatch
    /// ticks and drives the 5 s link and expiry windows.
    /// </summary>
    private sealed record Cast(
        Entity Ability,
        DashStage Stage,
        double GameTime,
        long ObservedAt,
        Entity Target,
        string Scope,
        bool DomePhase);

    /// <summary>
    /// Started and Ended are Stopwatch ticks, and an Ended of 0 means the dash has not been seen to
    /// end. The per-player sets and the dictionary record evidence once per player, which keeps
    /// each log line from repeating.
    /// </summary>
    private sealed class Dash(
        Entity owner,
        Cast? cast,
        long started,
        string scope,
        bool domePhase)
    {
        internal Entity Owner { get; } = owner;
        internal Cast? Cast { get; } = cast;
        internal long Started { get; } = started;
        internal long Ended;
        internal bool Resolved;
        internal readonly bool DomePhase = domePhase;
        internal float3? ImpactPosition;
        internal float3? LastPosition;
        internal readonly string Scope = scope;
        internal readonly HashSet<Entity> NativeConsumers = [];
        internal readonly Dictionary<Entity, string> Defenses = [];
        internal readonly HashSet<Entity> Reported = [];
        internal readonly HashSet<Entity> Collisions = [];
    }
}
