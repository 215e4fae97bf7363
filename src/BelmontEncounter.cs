/*
 * Runs a scripted boss encounter inside one arena room, driven by Update once per server tick with
 * the boss entity and the current time. Update reads the room's floor blocks, gathers the living
 * players inside them, and starts phases as the boss's health fraction falls to 90%, 70%, 50% and
 * 30%: four whip strikes on alternating halves, a turning cross of fire, a chain on one player,
 * and four sweeping fire waves. Only one phase runs at a time; each phase advances by comparing
 * stored deadlines (hitAt, phaseAt) with now. Finish and Cancel tear down markers, doors and
 * per-phase state. A player caught once loses 70% of max health and is killed if caught again
 * before the phase ends, and an engaged fight left empty for three seconds resets the boss.
 */
using System.Collections.Generic;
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
/// All phases share these fields, so starting one phase overwrites state another would need; phase
/// code reads the players list filled by the latest Update.
/// </summary>
internal sealed class BelmontEncounter
{
    ManualLogSource log;
    /// <summary>
    /// room filters which floors belong to this arena, and heart is the argument passed to
    /// allFloors and to doors.Hold.
    /// </summary>
    Entity heart, room;
    /// <summary>
    /// allFloors is invoked as a static method with heart and must yield an IEnumerable; floorRoom
    /// and floorPosition read each item's owning room and position.
    /// </summary>
    System.Reflection.MethodInfo allFloors;
    System.Reflection.PropertyInfo floorRoom, floorPosition;
    /// <summary>
    /// Reset point for the boss and reference height: floors, players and the boss count as in the
    /// arena only within 1.5 units of its y.
    /// </summary>
    float3 home;
    internal const int Territory = 107;
    internal const int BossPrefab = 336560131;
    internal const string Group = "ev107:belmont";
    /// <summary>
    /// Floors are handled as TileSize-wide square blocks; LaneWidthUnit is half a block, so each
    /// block gives two lane sample points.
    /// </summary>
    internal const float TileSize = 5f, LaneWidthUnit = 2.5f;
    internal const float WarningX = 7.21f, WarningZ = 7.33f;
    const int StrikeCount = 4;
    /// <summary>
    /// All timings are in seconds of world time, matching the now passed to Update.
    /// </summary>
    const double FirstWarning = 2.8, NextWarning = 2.2, WarningLead = .22, WindupLead = 1.5, NativeImpactGrace = .35, EmptyGrace = 3;
    /// <summary>
    /// Side 0 plays FlameWhipLeft and side 1 plays FlameWhipRight.
    /// </summary>
    const int FlameWhipRight = 1971089130, FlameWhipLeft = -705768129;
    internal const int GroundFireSequence = 1923790265;
    internal const float EffectLifetime = .55f;
    const float WhipEffectLifetime = .95f;
    /// <summary>
    /// Block coordinates (world xz divided by TileSize, floored) of the room's floors; an empty set
    /// means the arena has not been read, and ResetAttempt empties it to force a fresh read.
    /// </summary>
    readonly HashSet<int2> floorBlocks = new();
    /// <summary>
    /// Sample points on each half of the arena, indexed by LaneAt; side picks which list the whip
    /// phase targets.
    /// </summary>
    readonly List<float3>[] lanes = { new(), new() };
    readonly List<Entity> warnings = new(), effects = new();
    readonly HashSet<int2> ignitedBlocks = new();
    readonly List<(Entity player, Entity user, float3 position)> players = new();
    /// <summary>
    /// missed holds players already hit in the current phase and is emptied by Finish;
    /// scriptedDamage holds stat change events created by Punish until ConsumeDamage removes them
    /// or Cancel destroys them.
    /// </summary>
    readonly HashSet<Entity> missed = new(), scriptedDamage = new();
    readonly BelmontDoors doors = new();
    readonly BelmontWhipCast whip = new();
    bool splitX, phaseActive, windupStarted, engaged, waitingForNativeImpact, nativeImpactReady;
    int side, strikes;
    float splitAt;
    float3 laneAim, previousAim;
    float3? appliedAim;
    quaternion whipRotation;
    /// <summary>
    /// emptySince is NaN while the arena is not being timed as empty.
    /// </summary>
    double followThroughUntil, hitAt, emptySince = double.NaN;
    internal bool Active => phaseActive;
    internal BelmontEncounter(ManualLogSource log, Entity heart, Entity room, System.Reflection.MethodInfo allFloors,
        System.Reflection.PropertyInfo floorRoom, System.Reflection.PropertyInfo floorPosition, float3 home)
    { this.log = log; this.heart = heart; this.room = room; this.allFloors = allFloors; this.floorRoom = floorRoom; this.floorPosition = floorPosition; this.home = home; }
    /// <summary>
    /// Returns true once per event that Punish created, removing it so the same event is not
    /// claimed twice.
    /// </summary>
    internal bool ConsumeDamage(Entity change) => scriptedDamage.Remove(change);
    /// <summary>
    /// True only while a whip windup is running and the ability is the one whip.Begin prepared.
    /// </summary>
    internal bool IsWhipWindup(Entity ability) => windupStarted && whip.IsPrepared(ability);
    /// <summary>
    /// Lets the whip strike land on the boss's own cast release instead of waiting for the timed
    /// fallback in Advance.
    /// </summary>
    internal void ObserveWhipRelease(Entity ability) { if (waitingForNativeImpact && IsWhipWindup(ability)) nativeImpactReady = true; }
    /// <summary>
    /// Returns false only after the boss is gone or dead and everything has been cancelled; true
    /// means keep calling.
    /// </summary>
    internal bool Update(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        if (!manager.Exists(boss)) { Cancel(world, boss); return false; }
        // A spawning boss or one without usable health is skipped without cancelling, so the
        // encounter waits until the boss is ready.
        if (manager.HasComponent<SpawnTag>(boss) || !manager.TryGetComponentData<Health>(boss, out Health health) || health.MaxHealth.Value <= 0)
            return true;
        if (health.IsDead || manager.HasComponent<Dead>(boss) || health.Value <= 0) { Cancel(world, boss); return false; }
        // ReadArena is retried on each tick until it finds floors; nothing else runs until then.
        if (floorBlocks.Count == 0 && !ReadArena()) return true;
        scriptedDamage.RemoveWhere(change => !manager.Exists(change));
        ReadPlayers(manager);
        // With nobody inside, a fight that has never been engaged just idles; an engaged one
        // resets after EmptyGrace seconds of continuous emptiness.
        if (players.Count == 0)
        {
            if (engaged)
            {
                if (double.IsNaN(emptySince)) emptySince = now;
                if (now - emptySince >= EmptyGrace) Reset(world, boss, health);
            }
            return true;
        }
        // Deadlines are pushed back by the empty time so a running phase resumes where it paused,
        // e.g. hitAt 10 with the arena empty from 8 to 9.5 becomes 11.5; a native release seen
        // during the gap is discarded.
        if (Active && !double.IsNaN(emptySince)) { hitAt += now - emptySince; phaseAt += now - emptySince; nativeImpactReady = false; }
        emptySince = double.NaN;
        // Engagement sticks once the boss has lost any health or is aggroed on a player currently
        // in the arena.
        engaged |= health.Value < health.MaxHealth.Value
            || manager.TryGetComponentData<AggroConsumer>(boss, out AggroConsumer aggro)
                && players.Exists(player => player.player == aggro.AggroTarget.GetEntityOnServer());
        StartDuePhase(world, boss, health.Value / health.MaxHealth.Value, now);
        if (Active) AdvanceCurrentPhase(world, boss, now);
        return true;
    }
    void AdvanceCurrentPhase(World world, Entity boss, double now)
    {
        // Captured before advancing because Finish resets laterPhase to None, and the recovery
        // delay must match the phase that just ended; the whip phase runs with laterPhase None and
        // gets 12 seconds.
        Phase current = laterPhase;
        if (current == Phase.None) Advance(world, boss, now); else AdvanceLaterPhase(world, boss, now);
        if (!Active) nextPhaseAt = now + RecoveryAfter(current);
    }
    /// <summary>
    /// Returns false, leaving floorBlocks empty, when the floor enumeration is unavailable or
    /// yields no floor of this room at home height.
    /// </summary>
    bool ReadArena()
    {
        if (allFloors.Invoke(null, new object[] { heart }) is not System.Collections.IEnumerable floors) return false;
        foreach (object floor in floors)
        {
            if (floorRoom.GetValue(floor) is not Entity owner || owner != room) continue;
            if (floorPosition.GetValue(floor) is not float3 position || math.abs(position.y - home.y) > 1.5f) continue;
            floorBlocks.Add(Block(position));
        }
        if (floorBlocks.Count == 0) return false;
        int2 min = new(int.MaxValue), max = new(int.MinValue);
        foreach (int2 floor in floorBlocks) { min = math.min(min, floor); max = math.max(max, floor); }
        // Splits across the longer extent: blocks spanning x 0..3 and z 0..1 give 3 >= 1, so the
        // halves are divided along x.
        splitX = max.x - min.x >= max.y - min.y;
        // World coordinate of the dividing line. For x blocks 0..3, splitAt = (0 + 3 + 1) * 5 / 2
        // = 10, so blocks 0 and 1 form lane 0; for x blocks 0..2 it is 7.5, and block 1's points
        // at 6.25 and 8.75 fall in different lanes.
        splitAt = ((splitX ? min.x + max.x : min.y + max.y) + 1) * TileSize / 2f;
        foreach (int2 floor in floorBlocks) for (int lane = 0; lane < 2; lane++)
        {
            // The two points sit 1.25 and 3.75 units into the block across the split axis, and at
            // the block's middle (2.5) along the other axis.
            float across = (lane + .5f) * LaneWidthUnit;
            float3 point = new(floor.x * TileSize + (splitX ? across : 2.5f), home.y, floor.y * TileSize + (splitX ? 2.5f : across));
            lanes[LaneAt(point)].Add(point);
        }
        return true;
    }
    /// <summary>
    /// Floors negative coordinates toward negative infinity, so x = -0.1 maps to block -1, not 0.
    /// </summary>
    static int2 Block(float3 point) => (int2)math.floor(point.xz / TileSize);
    internal bool InArena(float3 point)
        => math.all(math.isfinite(point)) && math.abs(point.y - home.y) <= 1.5f && floorBlocks.Contains(Block(point));
    /// <summary>
    /// Lane 0 is the side below splitAt on the split axis and lane 1 is everything at or above it.
    /// </summary>
    int LaneAt(float3 point) => (splitX ? point.x : point.z) < splitAt ? 0 : 1;
    /// <summary>
    /// Returns false, leaving the phase unstarted, when the boss is not standing inside the arena.
    /// </summary>
    bool Begin(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        if (!StartPhase(world, boss)) return false;
        // The first strike lands FirstWarning seconds later on a randomly chosen side.
        engaged = true; strikes = 0; side = System.Random.Shared.Next(2); windupStarted = false; followThroughUntil = 0; hitAt = now + FirstWarning;
        Warn(world);
        TellPlayers(manager, "Belmont prepara quatro golpes de chicote. Alterne de lado para sair da área vermelha.");
        log.LogInfo($"BELMONT_90_INICIO chefe={boss} pisos={floorBlocks.Count} lados={lanes[0].Count},{lanes[1].Count}");
        return true;
    }
    bool StartPhase(World world, Entity boss)
    {
        EntityManager manager = world.EntityManager;
        if (!manager.TryGetComponentData<Translation>(boss, out Translation transform) || !InArena(transform.Value)) return false;
        phaseActive = true;
        AngelWave.InterruptNativeCast(world, boss);
        // Doors are held for the whole phase and released only in Finish.
        doors.Hold(manager, heart, home.y, InArena);
        return true;
    }
    /// <summary>
    /// Whip phase state machine: warn, wind up WindupLead seconds before impact, clear the warning
    /// just before impact, strike, flip sides, and after StrikeCount strikes wait briefly and
    /// finish.
    /// </summary>
    void Advance(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        // For 0.6 seconds after a strike the boss keeps facing the lane just hit before turning to
        // the new lane.
        float3 aimTarget = now < followThroughUntil ? previousAim : laneAim;
        // appliedAim avoids rewriting the aim and rotation each tick when the target has not
        // changed.
        if (!appliedAim.HasValue || math.any(appliedAim.Value != aimTarget))
        {
            whipRotation = FaceLane(manager, boss, aimTarget);
            appliedAim = aimTarget;
        }
        // After the last strike hitAt is set 0.95 seconds ahead, so the closing message and Finish
        // wait for the swing effect to play.
        if (strikes == StrikeCount) { if (now >= hitAt) { TellPlayers(manager, "Belmont recolhe o chicote."); Finish(world, boss); log.LogInfo($"BELMONT_90_FIM chefe={boss}"); } return; }
        if (!windupStarted && now >= hitAt - WindupLead)
        {
            windupStarted = true;
            whipRotation = FaceLane(manager, boss, laneAim);
            appliedAim = laneAim;
            // whip.Begin's result decides whether the strike waits for ObserveWhipRelease; hitAt
            // is re-anchored to exactly WindupLead after the windup actually starts, so a late
            // tick does not shorten it.
            waitingForNativeImpact = whip.Begin(world, boss, 1.5f);
            hitAt = now + WindupLead;
        }
        // Red markers vanish WarningLead seconds before the timed impact, or at once when the
        // native release has been seen.
        if (nativeImpactReady || now >= hitAt - WarningLead) ClearMarkers(manager, warnings);
        // With a native cast pending, the strike waits up to NativeImpactGrace past hitAt for the
        // release and then lands anyway.
        if (!nativeImpactReady && now < hitAt + (waitingForNativeImpact ? NativeImpactGrace : 0))
            return;
        Strike(world, boss, side);
        strikes++;
        log.LogInfo($"BELMONT_90_GOLPE chefe={boss} golpe={strikes}/{StrikeCount} lado={side + 1} cast_nativo={nativeImpactReady}");
        nativeImpactReady = waitingForNativeImpact = false;
        PlayFlameWhip(world, boss, whipRotation);
        // Follow-through keeps the old aim while side flips and the next lane is warned
        // NextWarning seconds ahead.
        if (strikes < StrikeCount) { previousAim = laneAim; followThroughUntil = now + .6f; side ^= 1; windupStarted = false; hitAt = now + NextWarning; Warn(world); }
        else hitAt = now + .95f;
    }
    /// <summary>
    /// Posts a marker at each sample point of the current side and aims at the point closest to
    /// that side's average; the Count guard avoids dividing by zero for an empty side.
    /// </summary>
    void Warn(World world)
    {
        float3 average = default;
        foreach (float3 lane in lanes[side]) average += lane;
        average /= math.max(1, lanes[side].Count);
        float best = float.PositiveInfinity;
        foreach (float3 lane in lanes[side])
        {
            float deviation = math.distancesq(average, lane);
            if (deviation < best) { best = deviation; laneAim = lane; }
            Entity warning = TristanSignal.PublishBelmontLane(world, lane, splitX ? WarningX : WarningZ);
            if (warning != Entity.Null) warnings.Add(warning);
        }
    }
    /// <summary>
    /// Sets all three aim fields on the boss when it has aim data, then turns the boss toward the
    /// target and returns that rotation.
    /// </summary>
    static quaternion FaceLane(EntityManager manager, Entity boss, float3 target)
    {
        if (manager.TryGetComponentData<EntityAimData>(boss, out EntityAimData data))
        { data.AimPositionPlane = data.AimPosition = data.ProjectileAimPosition = target; manager.SetComponentData(boss, data); }
        return FaceDirection(manager, boss, target);
    }
    /// <summary>
    /// Only the horizontal direction counts, so target height never tilts the rotation.
    /// </summary>
    static quaternion RotationTo(float3 origin, float3 target)
        => quaternion.LookRotationSafe(new float3(target.x - origin.x, 0, target.z - origin.z), new float3(0, 1, 0));
    static quaternion FaceDirection(EntityManager manager, Entity boss, float3 target)
    {
        quaternion rotation = RotationTo(manager.GetComponentData<Translation>(boss).Value, target);
        PaladinBeam.Face(manager, boss, rotation);
        return rotation;
    }
    /// <summary>
    /// Replaces the previous whip effects with one boss swing and one ground fire per distinct
    /// block of the struck side.
    /// </summary>
    void PlayFlameWhip(World world, Entity boss, quaternion rotation)
    {
        EntityManager manager = world.EntityManager;
        ClearMarkers(manager, effects);
        float3 origin = manager.GetComponentData<Translation>(boss).Value;
        effects.Add(TristanSignal.Animate(world, boss, origin, RotationTo(origin, laneAim),
            side == 0 ? FlameWhipLeft : FlameWhipRight, WhipEffectLifetime));
        // A block whose two sample points fall on the same side would otherwise get two fires.
        ignitedBlocks.Clear();
        foreach (float3 lane in lanes[side])
            if (ignitedBlocks.Add(Block(lane))) effects.Add(TristanSignal.Animate(
                world, Entity.Null, lane, rotation, GroundFireSequence, EffectLifetime));
    }
    /// <summary>
    /// Hits every tracked player on the struck half of the dividing line, wherever inside that half
    /// they stand.
    /// </summary>
    void Strike(World world, Entity boss, int lane)
    { foreach (var player in players) if (LaneAt(player.position) == lane) Punish(world, boss, player.player, player.user); }
    void Punish(World world, Entity boss, Entity unit, Entity user)
    {
        EntityManager manager = world.EntityManager;
        if (!manager.TryGetComponentData<Health>(unit, out Health health) || health.IsDead || health.Value <= 0) return;
        // A second hit in the same phase kills outright; missed.Add returns false only for a
        // player already hit.
        if (!missed.Add(unit)) { StatChangeUtility.KillEntity(manager, unit, boss, world.Time.ElapsedTime, StatChangeReason.Any, true); Tell(manager, user, "Segundo erro. O golpe de Belmont foi fatal."); return; }
        int flags = StatChangeEvent.CreateDefaultStatChangeFlags() | (int)(StatChangeFlag.ShowInCombatLog | StatChangeFlag.ShowAttackerInCombatLog | StatChangeFlag.TriggerHealthChangeProcs);
        // The first hit removes 70% of max health, e.g. 700 from a 1000 max, through a stat change
        // event credited to the boss.
        Entity change = StatChangeEvent.CreateStatChangeEvent(manager, StatType.Health, unit, -.7f * health.MaxHealth.Value, flags, StatChangeReason.Any, boss);
        // The event is recorded so ConsumeDamage can recognise it and Cancel can destroy it if it
        // is still pending.
        scriptedDamage.Add(change);
        Tell(manager, user, "Primeiro erro. O próximo golpe recebido será fatal.");
    }
    /// <summary>
    /// Rebuilds players from scratch each tick; the query and the temporary entity array are
    /// disposed even if reading throws.
    /// </summary>
    void ReadPlayers(EntityManager manager)
    {
        players.Clear();
        EntityQuery query = manager.CreateEntityQuery(ComponentType.ReadOnly<PlayerCharacter>(), ComponentType.ReadOnly<Health>(), ComponentType.ReadOnly<Translation>());
        try
        {
            NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (Entity entity in entities)
                {
                    Health health = manager.GetComponentData<Health>(entity);
                    float3 position = manager.GetComponentData<Translation>(entity).Value;
                    // Only living characters inside the arena with a readable user are tracked, so
                    // players outside are never hit or messaged.
                    if (!health.IsDead && health.Value > 0 && InArena(position)
                        && TristanEncounter.TryReadPlayerUser(manager, entity, out Entity user))
                        players.Add((entity, user, position));
                }
            }
            finally { entities.Dispose(); }
        }
        finally { query.Dispose(); }
    }
    /// <summary>
    /// Full attempt reset: ends any phase, restores full health, drops aggro and puts the boss back
    /// at home.
    /// </summary>
    void Reset(World world, Entity boss, Health health)
    {
        ResetAttempt(world, boss);
        EntityManager manager = world.EntityManager;
        AngelWave.InterruptNativeCast(world, boss);
        health.Value = health.MaxRecoveryHealth = health.MaxHealth.Value;
        manager.SetComponentData(boss, health);
        if (manager.HasBuffer<AggroBuffer>(boss)) manager.GetBuffer<AggroBuffer>(boss).Clear();
        if (manager.TryGetComponentData<AggroConsumer>(boss, out AggroConsumer aggro))
        { aggro.AlertTarget = aggro.AggroTarget = default; manager.SetComponentData(boss, aggro); }
        Place(manager, boss, home);
        log.LogInfo($"BELMONT_RESET_ARENA_VAZIA chefe={boss}");
    }
    /// <summary>
    /// Clearing floorBlocks and lanes makes the next Update call ReadArena again; phase progress
    /// starts over from None.
    /// </summary>
    internal void ResetAttempt(World world, Entity boss)
    { Cancel(world, boss); engaged = false; laterPhase = reachedPhase = startedPhase = Phase.None; nextPhaseAt = 0; emptySince = double.NaN; floorBlocks.Clear(); foreach (var lane in lanes) lane.Clear(); }
    /// <summary>
    /// Zeroing velocity and clearing the path buffer stops the moved entity from continuing its
    /// previous movement from the new spot.
    /// </summary>
    static void Place(EntityManager manager, Entity boss, float3 point)
    {
        manager.SetComponentData(boss, new Translation { Value = point });
        if (manager.HasComponent<LastTranslation>(boss)) manager.SetComponentData(boss, new LastTranslation { Value = point });
        if (manager.HasComponent<Velocity>(boss)) manager.SetComponentData(boss, default(Velocity));
        if (manager.HasBuffer<ProjectM.Pathfinding.PathBuffer>(boss)) manager.GetBuffer<ProjectM.Pathfinding.PathBuffer>(boss).Clear();
    }
    /// <summary>
    /// Ends whichever phase is running; effects are not cleared here so swing and fire visuals can
    /// play out their lifetime.
    /// </summary>
    void Finish(World world, Entity boss)
    { EntityManager manager = world.EntityManager; whip.Restore(world, boss); ClearLaterPhase(); waitingForNativeImpact = nativeImpactReady = false; appliedAim = null; phaseActive = false; doors.Release(); ClearMarkers(manager, warnings); missed.Clear(); }
    /// <summary>
    /// Finish plus removal of lingering effects and destruction of any damage events still pending.
    /// </summary>
    internal void Cancel(World world, Entity boss)
    { Finish(world, boss); EntityManager manager = world.EntityManager; ClearMarkers(manager, effects); foreach (Entity change in scriptedDamage) if (manager.Exists(change)) manager.DestroyEntity(change); scriptedDamage.Clear(); }
    static void ClearMarkers(EntityManager manager, List<Entity> markers) { foreach (var marker in markers) TristanSignal.Destroy(manager, marker); markers.Clear(); }
    void TellPlayers(EntityManager manager, string message) { foreach (var player in players) Tell(manager, player.user, message); }
    /// <summary>
    /// Messages go only to connected users.
    /// </summary>
    static void Tell(EntityManager manager, Entity user, string message)
    { if (!manager.TryGetComponentData<User>(user, out User owner) || !owner.IsConnected) return; FixedString512Bytes text = new(message); ServerChatUtils.SendSystemMessageToClient(manager, owner, ref text); }
    internal const float DangerTileMarker = 8.21f;
    internal const float SafeTileMarker = 8.33f;
    internal const float ChainMarker = 8.45f;
    const float ChainDuration = 5f;
    /// <summary>
    /// Seconds between consecutive rows of a siege wave.
    /// </summary>
    const double WaveRowInterval = .38;
    /// <summary>
    /// safeTiles marks blocks that are safe in the current cross passage or siege wave; waveTiles
    /// lists the remaining, burning blocks.
    /// </summary>
    readonly HashSet<int2> safeTiles = new();
    readonly List<int2> walkableTiles = new(), waveTiles = new();
    readonly List<int> waveRows = new();
    readonly HashSet<Entity> waveHits = new();
    readonly List<float3> chainEscapes = new();
    /// <summary>
    /// reachedPhase is the deepest phase the health has reached and never lowers; startedPhase is
    /// the last phase actually started.
    /// </summary>
    Phase laterPhase, reachedPhase, startedPhase;
    int passage, rowIndex, crossStart;
    float3 crossCenter;
    Entity chainTarget, chainLine;
    /// <summary>
    /// phaseAt is the next deadline of a cross, chain or siege phase; nextPhaseAt is when the next
    /// phase may start after recovery.
    /// </summary>
    double phaseAt, nextPhaseAt;
    enum Phase { None, Whip, Cross, Chain, Siege }
    /// <summary>
    /// Starts at most one phase per call, and only when none is active and recovery has passed.
    /// </summary>
    void StartDuePhase(World world, Entity boss, float fraction, double now)
    {
        // Health fraction 0.45, for example, reaches Chain.
        Phase reached = fraction <= .3f ? Phase.Siege : fraction <= .5f ? Phase.Chain : fraction <= .7f ? Phase.Cross : fraction <= .9f ? Phase.Whip : Phase.None;
        if (reached > reachedPhase) reachedPhase = reached;
        if (Active || reachedPhase == Phase.None || now < nextPhaseAt) return;
        // Phases run one step at a time, so dropping from 95% to 40% still plays Whip, then Cross,
        // then Chain; once caught up the deepest phase repeats after each recovery.
        Phase target = startedPhase < reachedPhase ? startedPhase + 1 : reachedPhase;
        bool started = target == Phase.Whip ? Begin(world, boss, now) : TryStartLaterPhase(world, boss, target, now);
        if (started) startedPhase = target;
        // Also sets the wait after a start that failed because the boss was outside the arena, so
        // the attempt is retried only after recovery.
        if (!Active) nextPhaseAt = now + RecoveryAfter(target);
    }
    /// <summary>
    /// Seconds of recovery after a phase: 15 after Siege, 12 after any other.
    /// </summary>
    static double RecoveryAfter(Phase phase) => phase == Phase.Siege ? 15 : 12;
    /// <summary>
    /// Returns false only when the boss is outside the arena; a phase lacking usable tiles still
    /// returns true after finishing at once, so it counts as played.
    /// </summary>
    bool TryStartLaterPhase(World world, Entity boss, Phase next, double now)
    {
        if (!StartPhase(world, boss)) return false;
        laterPhase = next; passage = 0; rowIndex = -1;
        ReadWalkableTiles(world);
        switch (next)
        {
            case Phase.Cross:
                // Cross needs at least three walkable blocks and aims at their average centre.
                if (walkableTiles.Count < 3) { Finish(world, boss); return true; }
                crossCenter = default;
                foreach (int2 tile in walkableTiles) crossCenter += TileCenter(tile);
                crossCenter /= walkableTiles.Count;
                // crossStart picks which of the four quarter turns the first safe sector faces.
                crossStart = System.Random.Shared.Next(4);
                WarnCross(world, boss, now);
                TellPlayers(world.EntityManager, "Cruz em Chamas! A cada golpe, procure o setor verde.");
                break;
            case Phase.Chain:
                // StartChain fails when no reachable escape block exists, and the phase ends
                // without a chain.
                if (!StartChain(world, boss, now)) { Finish(world, boss); return true; }
                break;
            case Phase.Siege:
                if (walkableTiles.Count == 0) { Finish(world, boss); return true; }
                WarnSiege(world, now);
                TellPlayers(world.EntityManager, "Cerco Final! Quatro ondas. Use a abertura verde para passar pelo fogo.");
                break;
        }
        log.LogInfo($"BELMONT_FASE_INICIO chefe={boss} fase={next}");
        return true;
    }
    /// <summary>
    /// Drives Cross and Siege by phaseAt; Chain has its own timing in AdvanceChain.
    /// </summary>
    void AdvanceLaterPhase(World world, Entity boss, double now)
    {
        if (laterPhase == Phase.Chain) { AdvanceChain(world, boss, now); return; }
        if (now < phaseAt)
        {
            // Cross passages wind up the whip WindupLead seconds before each blast, once per
            // passage.
            if (laterPhase == Phase.Cross && passage < 3 && !windupStarted && now >= phaseAt - WindupLead)
            {
                windupStarted = true;
                whipRotation = FaceLane(world.EntityManager, boss, crossCenter);
                whip.Begin(world, boss, 1.5f);
            }
            // Between siege rows the current burning row keeps checking, so a player walking into
            // it is still hit.
            if (laterPhase == Phase.Siege && rowIndex >= 0 && rowIndex < waveRows.Count) ResolveWaveRow(world, boss);
            return;
        }
        if (laterPhase == Phase.Cross)
        {
            if (passage == 3) { Finish(world, boss); return; }
            ClearMarkers(world.EntityManager, warnings); ClearMarkers(world.EntityManager, effects);
            // At each cross blast every tracked player outside the safe sector is punished and all
            // non-safe blocks burn.
            foreach (var player in players) if (!safeTiles.Contains(Block(player.position))) Punish(world, boss, player.player, player.user);
            FireTiles(world, waveTiles);
            EntityManager manager = world.EntityManager;
            float3 origin = manager.GetComponentData<Translation>(boss).Value;
            effects.Add(TristanSignal.Animate(world, boss, origin, RotationTo(origin, crossCenter),
                FlameWhipRight, WhipEffectLifetime));
            passage++;
            log.LogInfo($"BELMONT_70_CRUZ chefe={boss} golpe={passage}/3");
            // After the third blast the phase waits 0.95 seconds for the swing to show before
            // Finish runs on the next call.
            if (passage < 3) WarnCross(world, boss, now);
            else phaseAt = now + .95f;
        }
        else
        {
            if (passage == 4) { Finish(world, boss); return; }
            // rowIndex -1 means the first row of a wave is about to fire, so that wave's markers
            // are removed.
            if (rowIndex == -1) ClearMarkers(world.EntityManager, warnings);
            // Past the last row the wave ends; after four waves the boss stays open for EmptyGrace
            // seconds before the phase finishes.
            if (++rowIndex == waveRows.Count)
            {
                passage++;
                log.LogInfo($"BELMONT_30_ONDA chefe={boss} onda={passage}/4");
                if (passage < 4) WarnSiege(world, now);
                else { phaseAt = now + EmptyGrace; TellPlayers(world.EntityManager, "Belmont ficou exposto por 3 segundos."); }
                return;
            }
            // Each row burns only its own blocks, hits players on them, and the next row fires
            // WaveRowInterval seconds later.
            FireTiles(world, waveTiles, waveRows[rowIndex]); ResolveWaveRow(world, boss); phaseAt = now + WaveRowInterval;
        }
    }
    /// <summary>
    /// Picks the safe sector for the current passage and marks all blocks, giving 3.2 seconds
    /// before the blast.
    /// </summary>
    void WarnCross(World world, Entity boss, double now)
    {
        safeTiles.Clear(); waveTiles.Clear();
        // Each passage turns a further quarter plus 20 degrees, e.g. crossStart 1 and passage 2
        // give 3 * 90 + 40 = 310 degrees.
        float angle = (crossStart + passage) * (math.PI / 2) + passage * (math.PI / 9);
        float2 direction = new(math.cos(angle), math.sin(angle));
        int2 center = walkableTiles[0]; float score = float.NegativeInfinity;
        foreach (int2 tile in walkableTiles)
        {
            float candidate = math.dot(math.normalizesafe(TileCenter(tile).xz - crossCenter.xz), direction);
            if (candidate > score) { score = candidate; center = tile; }
        }
        // When no walkable block lies within about 40 degrees (cosine 0.77) of the chosen
        // direction, the sector is turned to face the best-matching block.
        if (score < .77f) direction = math.normalizesafe(TileCenter(center).xz - crossCenter.xz, direction);
        // Safe blocks are those within about 40 degrees of the direction as seen from crossCenter,
        // plus the best-matching walkable block.
        foreach (int2 floor in floorBlocks)
            if (math.dot(math.normalizesafe(TileCenter(floor).xz - crossCenter.xz), direction) >= .77f || floor.Equals(center))
                safeTiles.Add(floor);
        windupStarted = false; whipRotation = FaceLane(world.EntityManager, boss, crossCenter);
        MarkTiles(world); phaseAt = now + 3.2;
    }
    /// <summary>
    /// Builds one wave: rows are the distinct block coordinates along the split axis, each with one
    /// safe walkable block near a shifting opening.
    /// </summary>
    void WarnSiege(World world, double now)
    {
        safeTiles.Clear(); waveTiles.Clear(); waveRows.Clear(); waveHits.Clear(); rowIndex = -1;
        int min = int.MaxValue, max = int.MinValue;
        foreach (int2 floor in floorBlocks)
        {
            int depth = WaveDepth(floor);
            if (!waveRows.Contains(depth)) waveRows.Add(depth);
            int across = WaveAcross(floor); min = math.min(min, across); max = math.max(max, across);
        }
        // Odd passages run the rows in reverse, so waves alternate direction.
        waveRows.Sort(); if ((passage & 1) != 0) waveRows.Reverse();
        // The opening moves across the room between waves, e.g. across range 0..4 gives openStart
        // 1.4 in the first wave and 2.6 in the second.
        float openStart = math.lerp(min, max, passage == 0 ? .35f : passage == 1 ? .65f : passage == 2 ? .2f : .8f);
        foreach (int row in waveRows)
        {
            int2? nearest = null; float nearestDistance = float.PositiveInfinity;
            foreach (int2 tile in walkableTiles)
            {
                float distance = math.abs(WaveAcross(tile) - openStart);
                // A row with no walkable block gets no safe block at all.
                if (WaveDepth(tile) == row && distance < nearestDistance) { nearest = tile; nearestDistance = distance; }
            }
            if (nearest.HasValue) safeTiles.Add(nearest.Value);
        }
        MarkTiles(world); phaseAt = now + FirstWarning;
    }
    /// <summary>
    /// Every floor block gets a marker; those not safe are also queued in waveTiles to burn.
    /// </summary>
    void MarkTiles(World world)
    { foreach (int2 floor in floorBlocks) { bool safe = safeTiles.Contains(floor); if (!safe) waveTiles.Add(floor); warnings.Add(TristanSignal.PublishBelmontLane(world, TileCenter(floor), safe ? SafeTileMarker : DangerTileMarker)); } }
    /// <summary>
    /// waveHits limits each player to one punishment per wave, however long they stand in the fire.
    /// </summary>
    void ResolveWaveRow(World world, Entity boss)
    {
        int row = waveRows[rowIndex];
        foreach (var player in players)
        {
            int2 block = Block(player.position);
            if (WaveDepth(block) == row && !safeTiles.Contains(block) && waveHits.Add(player.player)) Punish(world, boss, player.player, player.user);
        }
    }
    /// <summary>
    /// Drops effects whose entities no longer exist so the list does not grow across rows; with a
    /// row given, only blocks of that row burn.
    /// </summary>
    void FireTiles(World world, List<int2> cells, int? row = null)
    {
        effects.RemoveAll(effect => !world.EntityManager.Exists(effect));
        foreach (int2 cell in cells)
        {
            if (row.HasValue && WaveDepth(cell) != row.Value) continue;
            effects.Add(TristanSignal.Animate(world, Entity.Null, TileCenter(cell), quaternion.identity, GroundFireSequence, EffectLifetime));
        }
    }
    /// <summary>
    /// Chooses a random tracked player and up to two escape blocks; returns false when no escape is
    /// reachable.
    /// </summary>
    bool StartChain(World world, Entity boss, double now)
    {
        (Entity player, Entity user, float3 position) victim = players[System.Random.Shared.Next(players.Count)];
        EntityManager manager = world.EntityManager;
        float3 origin = manager.GetComponentData<Translation>(boss).Value;
        List<float3> route = new();
        List<float3> escapes = new();
        foreach (int2 cell in walkableTiles)
        {
            float3 point = TileCenter(cell);
            // Escapes must be at least 1.5 units from the victim and, below, no more than 11 units
            // away. Nearest candidates come first.
            // The victim's own block is left out: standing on an escape block breaks the chain.
            if (!cell.Equals(Block(victim.position)) && math.distancesq(point.xz, victim.position.xz) >= 1.5f * 1.5f) escapes.Add(point);
        }
        // Nearest candidates come first, so the fallback escape is the closest reachable one.
        escapes.Sort((left, right) => math.distancesq(left.xz, victim.position.xz).CompareTo(math.distancesq(right.xz, victim.position.xz)));
        float3? nearest = null;
        foreach (float3 escape in escapes)
        {
            if (math.distancesq(escape.xz, victim.position.xz) > 11f * 11f) continue;
            // An escape counts only when BelmontRoute.TryFind finds a route to it from the victim.
            if (!BelmontRoute.TryFind(world, victim.position, escape, InArena, route)) continue;
            nearest ??= escape;
            // Escapes where HasCover holds are preferred, and the search stops after two of them.
            if (HasCover(world, origin, escape)) chainEscapes.Add(escape);
            if (chainEscapes.Count == 2) break;
        }
        // With no escape passing HasCover, the nearest reachable escape is used alone.
        if (chainEscapes.Count == 0 && nearest.HasValue) chainEscapes.Add(nearest.Value);
        if (chainEscapes.Count == 0) return false;
        chainTarget = victim.player;
        chainLine = TristanSignal.PublishBelmontChain(world, boss, origin, victim.position); warnings.Add(chainLine);
        foreach (float3 escape in chainEscapes) warnings.Add(TristanSignal.PublishBelmontLane(world, escape, SafeTileMarker));
        phaseAt = now + ChainDuration;
        FaceLane(manager, boss, victim.position);
        TellPlayers(manager, "Corrente Sagrada! Em 5 segundos, o marcado deve alcançar o piso verde ou um aliado deve cruzar a corrente.");
        Tell(manager, victim.user, "Você está preso pela corrente. Corra para o piso verde.");
        return true;
    }
    /// <summary>
    /// Each tick moves the chain marker to follow the victim, then checks whether the chain breaks;
    /// at the deadline the victim is pulled and punished.
    /// </summary>
    void AdvanceChain(World world, Entity boss, double now)
    {
        EntityManager manager = world.EntityManager;
        int targetIndex = players.FindIndex(player => player.player == chainTarget);
        // The chain ends harmlessly if the victim died or left the arena.
        if (targetIndex < 0) { Finish(world, boss); return; }
        var target = players[targetIndex];
        float3 origin = manager.GetComponentData<Translation>(boss).Value;
        if (manager.Exists(chainLine))
        {
            manager.SetComponentData(chainLine, new Translation { Value = target.position });
            manager.SetComponentData(chainLine, new Rotation { Value = TristanSignal.EncodeLineOrigin(origin, target.position) });
        }
        // Breaks when the victim stands on an escape block or another player stands across the
        // chain.
        if (chainEscapes.Exists(escape => Block(escape).Equals(Block(target.position)))
            || players.Exists(player => player.player != target.player && IntersectsChain(player.position, origin, target.position)))
        {
            TellPlayers(manager, "Corrente Sagrada rompida."); log.LogInfo($"BELMONT_50_CORRENTE_ROMPIDA chefe={boss}"); Finish(world, boss);
            return;
        }
        if (now < phaseAt) return;
        // The pull point is 1.4 units in front of the boss toward the victim; when they share a
        // position the direction falls back to +x.
        float2 direction = math.normalizesafe(target.position.xz - origin.xz, new float2(1, 0));
        float3 impactOrigin = origin + new float3(direction.x, 0, direction.y) * 1.4f;
        List<float3> route = new();
        // The victim is moved only when BelmontRoute.TryFind succeeds with a single-point route;
        // otherwise the victim stays put but is still punished.
        if (BelmontRoute.TryFind(world, target.position, impactOrigin, InArena, route) && route.Count == 1) Place(manager, target.player, impactOrigin);
        quaternion rotation = FaceLane(manager, boss, target.position);
        effects.Add(TristanSignal.Animate(world, boss, origin, rotation, FlameWhipRight, WhipEffectLifetime));
        Punish(world, boss, target.player, target.user);
        log.LogInfo($"BELMONT_50_CORRENTE_IMPACTO chefe={boss} alvo={target.player}"); Finish(world, boss);
    }
    /// <summary>
    /// True when the point projects onto the middle 80% of the chain and lies within 0.8 units of
    /// it (0.64 is 0.8 squared).
    /// </summary>
    static bool IntersectsChain(float3 point, float3 origin, float3 target)
    {
        float2 line = target.xz - origin.xz;
        // Example: chain from (0,0) to (10,0) and a player at (5,0.5) gives fraction 0.5 and
        // squared distance 0.25, so the chain breaks.
        float fraction = math.dot(point.xz - origin.xz, line) / math.max(.01f, math.lengthsq(line));
        return fraction > .1f && fraction < .9f && math.distancesq(point.xz, origin.xz + line * fraction) <= .64f;
    }
    /// <summary>
    /// Keeps floor blocks whose centre has no solid collision within 0.8 units at the home height;
    /// when room tiles are unavailable the list stays empty.
    /// </summary>
    void ReadWalkableTiles(World world)
    {
        walkableTiles.Clear();
        if (!AngelWave.TryGetRoomTiles(world, out TileWorld tiles)) return;
        TileMapCollisionMath.TilePolygons collision = TileCollisionHelper.CreateLinePolygon();
        try
        {
            TileMapCollisionMath.MapData map = TileCollisionHelper.CreateMapData(collision, tiles);
            byte height = TileLayerUtility.GetHeightLevel(home.y);
            foreach (int2 cell in floorBlocks)
                if (!TileMapCollisionMath.CheckStaticCircle(ref map, TileCenter(cell).xz, height, .8f, MapCollisionFlags.SolidCollision))
                    walkableTiles.Add(cell);
        }
        finally { collision.Dispose(); }
    }
    /// <summary>
    /// True when BelmontRoute.TryFind reaches the point from origin with a route of more than one
    /// point.
    /// </summary>
    bool HasCover(World world, float3 origin, float3 point)
    {
        List<float3> route = new();
        return BelmontRoute.TryFind(world, origin, point, InArena, route) && route.Count > 1;
    }
    /// <summary>
    /// Centre of a block at home height, e.g. block (2,-1) gives x 12.5 and z -2.5.
    /// </summary>
    float3 TileCenter(int2 cell) => new((cell.x + .5f) * TileSize, home.y, (cell.y + .5f) * TileSize);
    /// <summary>
    /// WaveDepth runs along the split axis and WaveAcross along the other, matching the whip lane
    /// split.
    /// </summary>
    int WaveDepth(int2 cell) => splitX ? cell.x : cell.y;
    int WaveAcross(int2 cell) => splitX ? cell.y : cell.x;
    void ClearLaterPhase() { laterPhase = Phase.None; chainTarget = chainLine = Entity.Null; chainEscapes.Clear(); safeTiles.Clear(); waveTiles.Clear(); waveRows.Clear(); waveHits.Clear(); }
}
