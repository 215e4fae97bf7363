/*
 * Runs a scripted boss fight for Jade inside one room: above half health it stages paired decoy
 * snipes, below half it alternates crossfire volleys with snipes, and below thirty percent it
 * picks one of a minefield, a crossfire or a snipe at random every thirty seconds. Update is the
 * per-tick entry point; it reads the living players in the room, then hands control to the running
 * mechanic or starts a new one. Each mechanic pins the boss to a perch by zeroing its move speeds
 * and setting lock flags after saving the originals, and EndMechanic restores them and sends the
 * boss home. Room membership comes from a reflected floor lookup, and tile collision checks decide
 * which perches, lanes, decoy spots and routes can be used. Hits are computed here by sweeping
 * segments against player cylinders rather than by the spawned projectiles.
 */
using BepInEx.Logging;
using ProjectM;
using ProjectM.Physics;
using ProjectM.Network;
using ProjectM.Pathfinding;
using ProjectM.Scripting;
using ProjectM.Tiles;
using ProjectM.Gameplay.Systems;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace WolfDashMechanic;

// Jade's scripted encounter: the decoy snipe, the crossfire volleys of the
// late phase and the final minefield.
internal sealed class JadeEncounter
{
    /// <summary>
    /// A crossfire sector lasts three seconds. With the first pulse 0.15 s in, 0.6 s between pulses
    /// and the flight-time cutoff, a sector fits five volleys at about 0.15, 0.75, 1.35, 1.95 and
    /// 2.55 s when ticks land on time.
    /// </summary>
    private const double SectorSeconds = 3d;
    private const double PulseInterval = 0.6;
    private const float BarrageDamage = 0.18f;
    private const float BulletSpeed = 75.14f;
    private const float BulletRange = 27f;
    /// <summary>
    /// 27 / 75.14 is about 0.359 s, the time a bullet needs to cover its full range. It scales the
    /// barrage sweep progress and stops a volley from being launched if it would still be flying
    /// when the sector ends.
    /// </summary>
    private const double FlightSeconds = (double)BulletRange / BulletSpeed;
    /// <summary>
    /// Radius of the player cylinder used both for barrage lines and for intercepting the minefield
    /// shot.
    /// </summary>
    private const float HitRadius = 0.65f;
    private const int SectorCount = 4;
    private const int ShotLines = 5;
    /// <summary>
    /// Lane offsets are (line - CenterLine) * spacing, so the five lanes sit at -2, -1, 0, +1 and
    /// +2 spacings, and lane 2 is the one the boss faces.
    /// </summary>
    private const int CenterLine = 2;
    /// <summary>
    /// The sector with this index tries only its direct bearing to the arena centre instead of
    /// searching other angles.
    /// </summary>
    private const int CenteredCrossfireSector = 2;
    private const float PathStep = 0.25f;
    private const float ShotClearance = 0.35f;
    /// <summary>
    /// 3 degrees times 120 directions covers the full 360 degrees around the preferred bearing.
    /// </summary>
    private const float DirectionStep = 3f;
    private const int DirectionCount = 120;
    /// <summary>
    /// Lanes start 0.8 units ahead of the sector perch along the chosen direction, not at the perch
    /// itself.
    /// </summary>
    private const float MuzzleAdvance = 0.8f;
    // Arena centre that every crossfire sector aims towards.
    private static readonly float3 CrossfireCenter =
        new(-1158.7053f, 10.000004f, -467.59167f);
    /// <summary>
    /// Per sector and lane, the aim point sits a full BulletRange beyond that lane's origin; the
    /// sweep later clips it to the clear reach.
    /// </summary>
    private readonly float3[,] crossfireAims = new float3[SectorCount, ShotLines];
    private readonly float3[,] crossfireOrigins = new float3[SectorCount, ShotLines];
    /// <summary>
    /// Per sector, the distance in units along which all five lanes were found open; hit sweeps
    /// stop there, so walls end the shots.
    /// </summary>
    private readonly float[] crossfireClearReach = new float[SectorCount];
    /// <summary>
    /// Bullets of the current volley with the xz start and end used for sweeping; they are
    /// destroyed and cleared before each new volley and each new sector.
    /// </summary>
    private readonly List<(Entity Entity, float3 Origin, float3 Target)> barrageBullets =
        new(ShotLines);
    /// <summary>
    /// Players already hit by the current volley; emptied together with the bullets so each player
    /// takes at most one hit per volley.
    /// </summary>
    private readonly HashSet<Entity> volleyHits = new();
    /// <summary>
    /// Damage event entities created by the barrage, so ConsumeCrossfireDamage can recognise them;
    /// entries that no longer exist are pruned on every trace.
    /// </summary>
    private readonly HashSet<Entity> barrageDamageEvents = new();
    private double nextCrossfireAt;
    private double barrageFiredAt;
    /// <summary>
    /// Set when a crossfire finishes before the minefield phase, so the next late-phase tick runs
    /// one decoy snipe before the next crossfire.
    /// </summary>
    private bool miraAfterCrossfire;
    private bool crossfireActive;
    /// <summary>
    /// Fraction from 0 to 1 of the current volley's flight that has already been swept.
    /// </summary>
    private float barrageProgress;
    /// <summary>
    /// True when the arena is split at a fixed x value, false when split at a fixed z value; chosen
    /// by MeasureCrossfireRoom.
    /// </summary>
    private bool splitOnX;
    /// <summary>
    /// The split coordinate: points with an axis value below it are side 0, the rest side 1.
    /// </summary>
    private float divide;
    private int barrageSector;
    private double sectorEndsAt;
    private double nextBarragePulse;
    private int CrossfireSide => SideForSector(barrageSector);
    private static readonly PrefabGUID RevolverProjectile = new(-2023066837);
    /// <summary>
    /// Sectors 0 and 2 map to side 1 and sectors 1 and 3 to side 0, so consecutive sectors fire
    /// from opposite halves.
    /// </summary>
    private static int SideForSector(int sector) => (sector + 1) % 2;
    /// <summary>
    /// Tried from widest to narrowest; since only a strictly higher score replaces the best, a tie
    /// keeps the wider spacing.
    /// </summary>
    private static readonly float[] LaneSpacings = { 1.7f, 1.45f, 1.2f };

    /// <summary>
    /// Fixed firing perches for the four sectors; any index other than 0, 1 or 2 gets the last
    /// position.
    /// </summary>
    private float3 CrossfirePosition(int sector) => sector switch
    {
        0 => new(-1157.7288f, 10.103244f, -461.9054f),
        1 => new(-1167.0558f, 10.078159f, -471.5972f),
        2 => new(-1153.4572f, 10.068515f, -466.974f),
        _ => new(-1171.9371f, 10.103498f, -467.54996f),
    };

    /// <summary>
    /// Starts the four-sector crossfire. Any failed check aborts before state is saved, so the boss
    /// is left untouched and the crossfire is tried again at nextCrossfireAt.
    /// </summary>
    internal void BeginCrossfire(World world, Entity boss, double now)
    {
        var manager = world.EntityManager;
        // Scheduled before the checks, so a failed attempt still waits a full thirty seconds
        // before the next try.
        nextCrossfireAt = now + RoundInterval;
        // Short-circuit order matters: the room split must be measured before trajectories are
        // prepared, because PrepareCrossfireTrajectories relies on splitOnX and divide through
        // InBarrageSide.
        if (!manager.TryGetComponentData(boss, out AiMoveSpeeds original) ||
            !MeasureCrossfireRoom() || !PrepareCrossfireTrajectories(world))
        {
            _log.LogWarning("JADE_FOGO_CRUZADO pontos de disparo obstruídos.");
            return;
        }

        // Storing the speeds makes Active true; from here on EndMechanic is responsible for
        // restoring the boss.
        originalSpeeds = original;
        if (manager.TryGetComponentData(boss, out BuffableFlagState flags))
        {
            // Keeps only the lock-mask bits the boss had on its own, excluding those held by
            // buffs, so EndMechanic can put back the original state without dropping buff-held
            // locks.
            originalFlags = flags.Value._Value & BossLocks &
                ~AngelWave.ReadBuffLocks(manager, boss, BossLocks);
        }

        crossfireActive = true;
        barrageSector = 0;
        AngelWave.InterruptNativeCast(world, boss);
        StartBarrageSector(world, boss, now);
    }

    // Floor tiles of this room at the home level, one per planar position.
    private List<float3> ReadArenaTiles()
    {
        // The static method named All on the floor lookup's declaring type is invoked with the
        // heart entity to enumerate tile states.
        var allTiles = _floorAt.DeclaringType?.GetMethod(
            "All", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        var tilePosition = _floorRoom.DeclaringType?.GetProperty("Position");
        // A missing property or a non-enumerable result gives an empty list, which callers treat
        // as no floor.
        if (tilePosition == null ||
            allTiles?.Invoke(null, new object[] { _heart }) is not System.Collections.IEnumerable states)
        {
            return new();
        }
        var points = new List<float3>();
        var seen = new HashSet<float2>();
        foreach (var state in states)
        {
            if (state == null ||
                _floorRoom.GetValue(state) is not Entity mapInstance ||
                mapInstance != _room)
            {
                continue;
            }
            // Tiles more than 1.5 units above or below the home level are dropped, and a second
            // tile at an already seen xz position is skipped, so stacked floors yield one point
            // each.
            if (tilePosition.GetValue(state) is not float3 position ||
                math.abs(position.y - _home.y) > MuzzleHeight ||
                !seen.Add(position.xz))
            {
                continue;
            }
            points.Add(position);
        }
        return points;
    }

    // Measure the live playable tile set and split it into two halves along
    // its longer axis.
    internal bool MeasureCrossfireRoom()
    {
        // Splits the room tiles into two halves along the longer horizontal extent; the halves
        // decide which side each crossfire sector may fire from.
        var points = ReadArenaTiles();
        if (points.Count < 2)
        {
            _log.LogWarning($"JADE_FOGO_CRUZADO piso insuficiente na sala {_room}.");
            return false;
        }

        // Start at opposite infinities so the first tile sets both bounds.
        var low = new float2(float.PositiveInfinity);
        var high = new float2(float.NegativeInfinity);
        foreach (var point in points)
        {
            low = math.min(low, point.xz);
            high = math.max(high, point.xz);
        }
        // On equal extents the split runs across x.
        splitOnX = high.x - low.x >= high.y - low.y;
        // Sorted by the split axis so each index where the value rises is a candidate boundary
        // between two distinct tile rows.
        points.Sort((a, b) => SectorAxis(a).CompareTo(SectorAxis(b)));
        int gap = -1;
        for (int i = 1; i < points.Count; i++)
        {
            if (SectorAxis(points[i - 1]) >= SectorAxis(points[i])) continue;
            // Keeps the boundary nearest the middle. Example: ten tiles with the value rising at
            // indices 3 and 6 give |10 - 6| = 4 and |10 - 12| = 2, so the gap is 6 and the halves
            // are 6/4.
            if (gap < 0 || Math.Abs(points.Count - 2 * i) < Math.Abs(points.Count - 2 * gap)) gap = i;
        }
        // The gap stays -1 when every tile shares one axis value, and then no split exists.
        if (gap < 1) return false;
        // The cut lies halfway between the last tile of the low half and the first of the high
        // half, so no tile sits on it.
        divide = (SectorAxis(points[gap - 1]) + SectorAxis(points[gap])) * 0.5f;
        // The logged width and depth add 5 units to the span between tile positions.
        _log.LogInfo($"JADE_ARENA_FOGO largura={high.x - low.x + 5f:F1} profundidade={high.y - low.y + 5f:F1} pisos={points.Count} metades={gap}/{points.Count - gap} eixo={(splitOnX ? "X" : "Z")} corte={divide:F2}");
        return true;
    }

    private float SectorAxis(float3 point) => splitOnX ? point.x : point.z;
    /// <summary>
    /// A point exactly on the cut counts as side 1.
    /// </summary>
    internal bool InBarrageSide(float3 point, int side) => (SectorAxis(point) < divide ? 0 : 1) == side;

    // For every sector pick five parallel projectile lines around the aim at
    // the arena centre, preferring the longest clear path and widest spacing.
    private bool PrepareCrossfireTrajectories(World world)
    {
        // One collision map is built from the room tiles and reused for every sector; the polygon
        // is released in the finally block even on an early return.
        if (!AngelWave.TryGetRoomTiles(world, out var roomTiles)) return false;
        var polygon = TileCollisionHelper.CreateLinePolygon();
        try
        {
            var map = TileCollisionHelper.CreateMapData(polygon, roomTiles);
            var origins = new float3[ShotLines];
            for (int sector = 0; sector < SectorCount; sector++)
            {
                int sourceSide = SideForSector(sector);
                var origin = CrossfirePosition(sector);
                byte level = TileLayerUtility.GetHeightLevel(origin.y);
                // The perch must lie in its own firing half, inside the room and with a 0.35-unit
                // clear circle; one bad perch fails the whole preparation.
                if (!InBarrageSide(origin, sourceSide) || !InRoom(origin) ||
                    TileMapCollisionMath.CheckStaticCircle(ref map, origin.xz, level,
                        ShotClearance, MapCollisionFlags.CollidesWorld))
                {
                    _log.LogWarning($"JADE_FOGO_MIRA origem inválida etapa={sector + 1} posição={origin}");
                    return false;
                }

                float2 toCenter = CrossfireCenter.xz - origin.xz;
                // atan2(z, x) in the xz plane matches the cos/sin construction of direction below,
                // so delta 0 points straight at the centre.
                float preferred = math.atan2(toCenter.y, toCenter.x);
                // One candidate direction for the centred sector, 120 for the others.
                int directions = sector == CenteredCrossfireSector ? 1 : DirectionCount;
                float bestScore = float.NegativeInfinity;
                float bestClear = 0f, bestSpacing = 0f;
                for (int delta = 0; delta < directions; delta++)
                {
                    float angle = preferred + math.radians(delta * DirectionStep);
                    float3 direction = new(math.cos(angle), 0f, math.sin(angle));
                    // Right is the direction rotated a quarter turn in the horizontal plane, used
                    // to offset the parallel lanes.
                    float3 right = new(-direction.z, 0f, direction.x);
                    // Angular distance from the preferred bearing in degrees, whichever way round:
                    // delta 110 gives min(110, 10) * 3 = 30.
                    float deviation = math.min(delta, DirectionCount - delta) * DirectionStep;
                    foreach (float spacing in LaneSpacings)
                    {
                        // Each lane is checked through its range for walls,
                        // room bounds and, at its start, the firing side.
                        for (int line = 0; line < ShotLines; line++)
                            origins[line] = origin + direction * MuzzleAdvance + right * ((line - CenterLine) * spacing);
                        // Clear ends as the last travel at which every lane was open; a block at
                        // travel 0 leaves it at 0.
                        float clear = 0f;
                        // Steps of 0.25 from 0 to 27 give 109 samples per lane; the firing-side
                        // test below applies only to the first sample.
                        for (float travel = 0f; travel <= BulletRange; travel += PathStep)
                        {
                            bool allOpen = true;
                            foreach (var start in origins)
                            {
                                float3 candidate = start + direction * travel;
                                if ((travel <= 0f && !InBarrageSide(candidate, sourceSide)) ||
                                    !InRoom(candidate) || TileMapCollisionMath.CheckStaticCircle(
                                        ref map, candidate.xz, level, ShotClearance,
                                        MapCollisionFlags.CollidesWorld))
                                { allOpen = false; break; }
                            }
                            if (!allOpen) break;
                            clear = travel;
                        }
                        // Lane sets blocked within 3 units are discarded outright.
                        if (clear < 3f) continue;
                        // Longer clear paths and wider spacing score higher, turning away costs a
                        // little. Example: clear 20, spacing 1.7, deviation 30 scores 20 + 6.8 -
                        // 0.9 = 25.9, losing to clear 22, spacing 1.2, deviation 0 at 26.8.
                        float score = clear + spacing * 4f - deviation * 0.03f;
                        if (score <= bestScore) continue;
                        bestScore = score; bestClear = clear; bestSpacing = spacing;
                        for (int line = 0; line < ShotLines; line++)
                        {
                            crossfireOrigins[sector, line] = origins[line];
                            // Writes straight into the sector's lanes whenever a better score
                            // appears, so after the loop they hold the best candidate.
                            crossfireAims[sector, line] = origins[line] + direction * BulletRange;
                        }
                    }
                }
                // A candidate is accepted only with clear of 3 or more, so zero here means none
                // was found for this sector.
                if (bestClear == 0f)
                {
                    _log.LogWarning($"JADE_FOGO_MIRA espaço insuficiente para as linhas paralelas da etapa {sector + 1}");
                    return false;
                }
                crossfireClearReach[sector] = bestClear;
                _log.LogInfo($"JADE_FOGO_MIRA etapa={sector + 1} alcance={BulletRange:F1} trecho_livre={bestClear:F2} velocidade={BulletSpeed:F1} separação={bestSpacing:F2}");
            }
            return true;
        }
        finally { polygon.Dispose(); }
    }

    /// <summary>
    /// Destroys any flying volley, pins the boss at the sector perch facing the centre lane's aim,
    /// and starts the three-second sector timer with the first pulse 0.15 s in.
    /// </summary>
    private void StartBarrageSector(World world, Entity boss, double now)
    {
        var manager = world.EntityManager;
        ClearBarrageBullets(manager);
        var origin = CrossfirePosition(barrageSector);
        HoldBossAt(manager, boss, origin, crossfireAims[barrageSector, CenterLine]);
        sectorEndsAt = now + SectorSeconds;
        nextBarragePulse = now + 0.15;
        // Every player read as in the room this tick is told which sector of the four has started.
        foreach (var (_, user, _) in players) Tell(manager, user, $"Fogo Cruzado {barrageSector + 1}/{SectorCount}! Desvie das linhas de tiro.");
        _log.LogInfo($"JADE_FOGO_SETOR etapa={barrageSector + 1}/{SectorCount} lado={CrossfireSide + 1} origem={origin} linhas={ShotLines} duracao={SectorSeconds}");
    }

    // Trace the flying volley, move on to the next sector when this one ends
    // and fire a new volley on every pulse that still fits in the sector.
    internal void AdvanceCrossfire(World world, Entity boss, double now, bool applyDamage)
    {
        // Called each tick while the crossfire is active; a sector change restarts the pulse
        // schedule through StartBarrageSector.
        var manager = world.EntityManager;
        // Hits are traced before any sector change, because StartBarrageSector destroys the
        // flying bullets and their paths.
        TraceBarrageHits(manager, boss, now, applyDamage);
        if (now >= sectorEndsAt)
        {
            // After the last sector crossfireActive is cleared before EndMechanic, so
            // ClearCrossfire leaves damage events already queued in place.
            if (++barrageSector == SectorCount)
            {
                crossfireActive = false;
                EndMechanic(world, boss);
                // Before the minefield phase, the next late-phase tick runs a decoy snipe; in the
                // minefield phase the random picker takes over.
                miraAfterCrossfire = !minesPhase;
                return;
            }
            StartBarrageSector(world, boss, now);
            return;
        }
        // Re-pins the boss every tick so neither movement nor turning drifts it off the sector
        // perch.
        HoldBossAt(manager, boss, CrossfirePosition(barrageSector),
            crossfireAims[barrageSector, CenterLine]);
        // Example: with the sector ending at 3.0 s, a pulse due at 2.7 s is dropped because 2.7 +
        // 0.359 passes the end.
        if (now < nextBarragePulse || now + FlightSeconds > sectorEndsAt) return;
        // Math.Max keeps at least 0.5 s after a late tick: a pulse due at 0.75 s that fires at 0.9
        // s schedules the next at max(1.35, 1.4) = 1.4 s.
        nextBarragePulse = Math.Max(nextBarragePulse + PulseInterval, now + 0.5);
        LaunchBarrage(world, boss, now);
    }

    // Spawn one revolver projectile per line, flying at a fixed speed from its
    // origin to its aim point. Its native hit and damage are removed; hits
    // are traced by the mod instead.
    private void LaunchBarrage(World world, Entity boss, double now)
    {
        var manager = world.EntityManager;
        // The previous volley's flight of about 0.359 s is shorter than the 0.5 s minimum between
        // volleys, so it has landed by the time it is destroyed here.
        ClearBarrageBullets(manager);
        barrageFiredAt = now;
        barrageProgress = 0f;
        var server = world.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
        for (int bullet = 0; bullet < ShotLines; bullet++)
        {
            var target = crossfireAims[barrageSector, bullet];
            var origin = crossfireOrigins[barrageSector, bullet];
            var direction = math.normalizesafe(target - origin);
            // Spawned through the server game manager with the boss as the first argument; a
            // spawned entity without a Projectile component is destroyed and that lane skipped, so
            // a volley can carry fewer than five bullets.
            var entity = server.InstantiateEntityImmediate(boss, RevolverProjectile);
            if (!manager.TryGetComponentData(entity, out Projectile projectile))
            { TristanSignal.Destroy(manager, entity); continue; }
            // The prefab's height offset is added by hand before its component is removed, so the
            // bullet keeps that height while the spawn-time components that would set its position
            // or rotation are stripped.
            if (manager.TryGetComponentData(entity, out OffsetTranslationOnSpawn lift)) { origin.y += lift.Offset.y; target.y += lift.Offset.y; }
            manager.RemoveComponent<GetTranslationOnSpawn>(entity);
            manager.RemoveComponent<GetOwnerRotation>(entity);
            manager.RemoveComponent<GetOwnerRotationOnlyOnSpawnTag>(entity);
            manager.RemoveComponent<OffsetTranslationOnSpawn>(entity);
            Place(manager, entity, origin);
            var orientation = quaternion.LookRotationSafe(direction, math.up());
            manager.SetComponentData(entity, new Rotation { Value = orientation });
            // The spawn transform is updated too, when present, so it agrees with the placed
            // origin and rotation.
            if (manager.HasComponent<SpawnTransform>(entity)) manager.SetComponentData(entity, new SpawnTransform { Position = origin, Rotation = orientation });
            if (manager.TryGetComponentData(entity, out SpellMovement move))
            {
                move.StartPosition = origin;
                move.TargetPosition = target;
                manager.SetComponentData(entity, move);
            }
            projectile.StartPosition = origin;
            projectile.EndPosition = target;
            // Range equals BulletRange apart from any height lift, since both ends are raised by
            // the same amount.
            projectile.Range = math.distance(origin, target);
            projectile.Speed = BulletSpeed;
            projectile.TravelToMouseCursor = false;
            projectile.RecalculateLifetimeBasedOnTarget = false;
            // Lifetime is range divided by speed, about 0.359 s, so the bullet vanishes at its aim
            // point.
            projectile.OverrideLifeTime = projectile.Range / projectile.Speed;
            manager.SetComponentData(entity, projectile);
            if (manager.HasComponent<Velocity>(entity)) manager.SetComponentData(entity, new Velocity { Value = direction * projectile.Speed });
            // Without the hit cast and damage components the projectile is visual only; damage
            // comes from TraceBarrageHits.
            manager.RemoveComponent<HitColliderCast>(entity);
            manager.RemoveComponent<DealDamageOnGameplayEvent>(entity);
            manager.SetComponentData(entity, new LifeTime { Duration = projectile.OverrideLifeTime, EndAction = LifeTimeEndAction.Destroy });
            // Sweeps use only the xz parts of these points, so the height lift has no effect on
            // hits.
            barrageBullets.Add((entity, origin, target));
        }
    }

    // Sweep each bullet's travelled segment since the last tick and damage
    // every player it crosses, at most once per volley.
    private void TraceBarrageHits(EntityManager manager, Entity boss, double now, bool applyDamage)
    {
        // Damage events that were already processed and destroyed drop out of the set here.
        barrageDamageEvents.RemoveWhere(entity => !manager.Exists(entity));
        // Progress is elapsed flight time over FlightSeconds, clamped to 0..1: 0.18 s after firing
        // gives about 0.5.
        float checkedProgress = math.saturate((float)((now - barrageFiredAt) / FlightSeconds));
        // Nothing is swept without bullets or when no new progress was made.
        if (barrageBullets.Count == 0 || checkedProgress <= barrageProgress) return;
        float previous = barrageProgress;
        barrageProgress = checkedProgress;
        // Progress advances even without damage, so a later damage-enabled tick does not sweep the
        // stretch already flown. The sweep ends where the sector's clear stretch does, so walls
        // stop the shots.
        float reach = crossfireClearReach[barrageSector] / BulletRange;
        // Example: a clear reach of 12 gives 12 / 27 ≈ 0.44, so once the previous progress reaches
        // 0.44 the rest of the flight hurts no one.
        if (!applyDamage || previous >= reach) return;

        foreach (var (_, start, end) in barrageBullets)
        {
            // Each tick sweeps only the stretch flown since the last tick, from previous to the
            // new progress capped at the reach.
            var a = math.lerp(start.xz, end.xz, previous);
            var b = math.lerp(start.xz, end.xz, math.min(checkedProgress, reach));
            foreach (var (victim, _, position) in players)
            {
                // Players already hit this volley, missed by the segment or dead are skipped; the
                // health check reads the live component, not the roster copy.
                if (volleyHits.Contains(victim) || !HitsBarrageLine(position.xz, a, b) ||
                    !manager.TryGetComponentData(victim, out Health health) || health.IsDead ||
                    health.Value <= 0f) continue;
                volleyHits.Add(victim);
                // A fixed flag value combined with the default stat-change flags for every barrage
                // hit.
                const int barrageFlags = 262662;
                var flags = StatChangeEvent.CreateDefaultStatChangeFlags() | barrageFlags;
                // Takes 18 percent of maximum health with the boss as source; a player with 1000
                // maximum health loses 180.
                var damage = StatChangeEvent.CreateStatChangeEvent(
                    manager, StatType.Health, victim, -BarrageDamage * health.MaxHealth.Value,
                    flags, StatChangeReason.VampiricCurse, boss);
                barrageDamageEvents.Add(damage);
            }
        }
    }

    /// <summary>
    /// Tests whether a point lies within HitRadius of a segment by clamping its projection onto the
    /// segment to 0..1.
    /// </summary>
    internal static bool HitsBarrageLine(float2 point, float2 start, float2 end)
    {
        float2 line = end - start;
        // The 0.0001 floor avoids dividing by zero on a zero-length segment, which then measures
        // from the start point.
        float along = math.saturate(math.dot(point - start, line) /
            math.max(math.lengthsq(line), 0.0001f));
        // Compared squared: with start (0, 0), end (10, 0), the point (5, 0.5) is 0.25 ≤ 0.4225
        // and hits, the point (5, 0.7) is 0.49 and misses.
        return math.distancesq(point, start + along * line) <= HitRadius * HitRadius;
    }

    // Remove one of this crossfire's own damage events, if it is one.
    internal bool ConsumeCrossfireDamage(Entity entity) => barrageDamageEvents.Remove(entity);

    /// <summary>
    /// Also resets the per-volley hit set, so a new volley can hit everyone again.
    /// </summary>
    private void ClearBarrageBullets(EntityManager manager)
    {
        foreach (var (entity, _, _) in barrageBullets) TristanSignal.Destroy(manager, entity);
        barrageBullets.Clear();
        volleyHits.Clear();
    }

    private void ClearCrossfire(EntityManager manager)
    {
        ClearBarrageBullets(manager);
        // Queued damage events are destroyed only when the crossfire is cut short while still
        // marked active.
        if (crossfireActive)
        {
            foreach (var entity in barrageDamageEvents)
                if (manager.Exists(entity)) manager.DestroyEntity(entity);
            barrageDamageEvents.Clear();
        }
        crossfireActive = false;
    }

    /// <summary>
    /// Static floor lookup invoked by reflection with the heart, a position and an out slot; it
    /// returns whether a floor was found and places the floor object in the out slot.
    /// </summary>
    private readonly ManualLogSource _log;
    /// <summary>
    /// Entity passed to both reflected floor lookups.
    /// </summary>
    private readonly Entity _heart;
    /// <summary>
    /// Room entity that floor tiles must belong to in order to count as this arena.
    /// </summary>
    private readonly Entity _room;
    private readonly MethodInfo _floorAt;
    /// <summary>
    /// Property read from a floor object to get the Entity of the room it belongs to.
    /// </summary>
    private readonly PropertyInfo _floorRoom;
    /// <summary>
    /// Reference level for every height check and the point the boss is returned to when a mechanic
    /// ends.
    /// </summary>
    private readonly float3 _home;

    /// <summary>
    /// The arena centre-block rules apply only when the home position equals this point; it is also
    /// the centre used by NearMineArena.
    /// </summary>
    internal static readonly float3 GroundPosition = new(-1159.1383f, 10.000004f, -467.43246f);
    /// <summary>
    /// TryPlaceAtArenaCenter requires this point to be in the room before moving the boss.
    /// </summary>
    internal static readonly float3 RoomAnchor = new(-1151.9557f, 10.092003f, -467.52527f);
    /// <summary>
    /// Perches 0 and 1 share one z and perches 2 and 3 the other, with matching x pairs, so
    /// toggling bit 1 of an index crosses to the perch opposite.
    /// </summary>
    private static readonly float3[] Perches =
    {
        new(-1157.3253f, 15.038441f, -459.0995f),
        new(-1152.7357f, 15.024002f, -459.0995f),
        new(-1157.2675f, 15.024002f, -475.9005f),
        new(-1152.6978f, 15.024002f, -475.9005f),
    };
    // The four sniping perches plus two extra perches for the minefield.
    private static readonly float3[] MinePerches =
    {
        Perches[0], Perches[1], Perches[2], Perches[3],
        new(-1149.0995f, 15.024002f, -472.3416f),
        new(-1149.0995f, 15.024002f, -462.61685f),
    };

    /// <summary>
    /// Exposed as an internal constant for other code to match the boss prefab.
    /// </summary>
    internal const int BossPrefab = -1_968_372_384;
    internal const float TelegraphTime = 4f;
    /// <summary>
    /// Spacing in seconds between snipe rounds, crossfire attempts and final-phase attacks.
    /// </summary>
    private const double RoundInterval = 30;
    /// <summary>
    /// At or below half health the snipe rounds end and the late phase starts.
    /// </summary>
    private const float EndHealthThreshold = 0.5f;
    /// <summary>
    /// Base lifetime of a snipe aim marker; the perch index is added in 0.04 steps.
    /// </summary>
    private const float TraceMarkerTime = 4.7f;
    /// <summary>
    /// The marker step: lifetimes differ by 0.04 per perch index.
    /// </summary>
    private const float AimPerchMarkerStep = 0.04f;

    internal const float ShotSoundMarkerTime = 0.93f;

    /// <summary>
    /// Used as muzzle height above a perch and as the vertical tolerance for room and tile level
    /// checks.
    /// </summary>
    internal const float MuzzleHeight = 1.5f;
    /// <summary>
    /// Height above a player's feet where snipe rays and boss aim are directed.
    /// </summary>
    internal const float AimHeight = 0.95f;
    /// <summary>
    /// Mask of flag bits set on the boss while a mechanic holds it and restored afterwards.
    /// </summary>
    private const long BossLocks = 16L;

    private const string DecoyPrefabName =
        "TM_Castle_ObjectDecor_TargetDummy_Vampire01";

    private const string SnipeGroupName = "AB_VHunter_Jade_Snipe_Group";
    private const string SnipeCastName = "AB_VHunter_Jade_Snipe_Cast";
    private const string SnipeHardGroupName = "AB_VHunter_Jade_Snipe_Hard_Group";
    private const string SnipeHardCastName = "AB_VHunter_Jade_Snipe_Hard_Cast";

    /// <summary>
    /// Living players standing in the room, each with their user entity and position, refreshed by
    /// ReadPlayers.
    /// </summary>
    private readonly List<(Entity Entity, Entity User, float3 Position)> players = new();
    /// <summary>
    /// Holds the boss's saved move speeds while a mechanic runs; its presence is what Active
    /// reports.
    /// </summary>
    private AiMoveSpeeds? originalSpeeds;
    /// <summary>
    /// Lock-mask bits the boss had on its own before a mechanic started.
    /// </summary>
    private long originalFlags;
    /// <summary>
    /// Earliest time the next snipe round may begin; zero marks that no round has run since the
    /// last reset.
    /// </summary>
    private double nextRoundAt;
    /// <summary>
    /// Set once health reaches half; only a reset clears it.
    /// </summary>
    private bool phaseEnded;
    /// <summary>
    /// Set after a wipe so the next Update heals the boss and clears its threat table.
    /// </summary>
    private bool resetAfterWipe;
    /// <summary>
    /// Index of the current snipe in a round, 0 or 1.
    /// </summary>
    private int shot;
    /// <summary>
    /// Perch index of a round's first snipe; the second snipe uses this index XOR 2.
    /// </summary>
    private int miraStartIndex;
    /// <summary>
    /// Rotates 0..3 across successful rounds to choose the first perch of the next round.
    /// </summary>
    private int nextMiraPair;
    private double fireAt;
    private Entity target;
    private Entity dummy;
    private Entity trace;
    private float3 dummyPoint;
    /// <summary>
    /// Position of the last decoy; a new decoy must stand at least 2 units away from it.
    /// </summary>
    private float3? previousDummy;
    /// <summary>
    /// Ability entity whose cast time and spawn buffer were overridden for the forced snipe; null
    /// when nothing is overridden.
    /// </summary>
    private Entity scriptedCast;
    private AbilityCastTimeData? originalCastTime;
    /// <summary>
    /// Copy of the snipe's spawn-on-cast entries, written back by RestoreSnipe.
    /// </summary>
    private readonly List<AbilitySpawnPrefabOnCast> originalCastSpawns = new();

    /// <summary>
    /// Prefab instantiated for each planted mine.
    /// </summary>
    internal const int NativeMinePrefab = 2_107_447_145;
    /// <summary>
    /// Base lifetime of a mine aim marker, with the perch index added in 0.04 steps.
    /// </summary>
    private const float MineAimMarkerTime = 7.51f;
    internal const float MineShotMarkerTime = 0.43f;
    internal const float MineBlastMarkerTime = 1.17f;
    /// <summary>
    /// Seconds between the mine warning and the shot.
    /// </summary>
    internal const float MineWarningSeconds = 6f;
    /// <summary>
    /// The mine shot travels from the muzzle to the ground in 0.35 s.
    /// </summary>
    private const double MineShotSeconds = 0.35;

    /// <summary>
    /// Height of the player cylinder that can intercept the mine shot.
    /// </summary>
    internal const float InterceptionHeight = 1.95f;
    /// <summary>
    /// Planted mines with their tile positions; they persist across minefield attacks until
    /// ClearMinefield removes them.
    /// </summary>
    private readonly List<(float3 Position, Entity Entity)> mines = new();
    private bool minesPhase;
    private double nextFinalAttackAt;
    private bool minesActive;
    /// <summary>
    /// Index into mines of the mine targeted by the current shot.
    /// </summary>
    private int targetMine;
    private float3 minePerch;
    private double mineFireAt;
    /// <summary>
    /// Zero means the mine shot has not been fired yet; otherwise the time it reaches the ground.
    /// </summary>
    private double mineImpactAt;
    private double mineShotStartedAt;

    /// <summary>
    /// Fraction of the mine shot's path already swept.
    /// </summary>
    private float mineProgress;
    private Entity mineAim;
    private Entity mineShot;

    public JadeEncounter(ManualLogSource log, Entity heart, Entity room, MethodInfo floorAt,
        PropertyInfo floorRoom, float3 home)
    {
        _log = log;
        _heart = heart;
        _room = room;
        _floorAt = floorAt;
        _floorRoom = floorRoom;
        _home = home;
    }

    /// <summary>
    /// True from the moment a mechanic saves the boss's move speeds until EndMechanic restores
    /// them.
    /// </summary>
    internal bool Active => originalSpeeds.HasValue;

    /// <summary>
    /// Tells whether a position counts as a valid place for the boss: the arena centre block, or
    /// near the perch of the mechanic that is running.
    /// </summary>
    internal bool IsFiringPosition(float3 position)
    {
        if (IsArenaCenterBlock(position)) return true;
        if (!Active) return false;
        // The running mechanic decides the perch: crossfire sector, mine perch, otherwise the
        // current snipe perch.
        var perch = crossfireActive ? CrossfirePosition(barrageSector) :
            minesActive ? minePerch : MiraPerch(shot);
        return math.distancesq(perch, position) <= MuzzleHeight;
    }

    /// <summary>
    /// XOR with shot * 2 keeps the first perch for shot 0 and flips bit 1 for shot 1: start index 1
    /// gives perch 1, then perch 3.
    /// </summary>
    private int MiraPerchIndex(int shotIndex) => miraStartIndex ^ (shotIndex * 2);

    private float3 MiraPerch(int shotIndex) => Perches[MiraPerchIndex(shotIndex)];

    // The aim marker's lifetime encodes the perch it is fired from.
    internal static float AimMarkerLifetime(int perchIndex, bool mine) =>
        (mine ? MineAimMarkerTime : TraceMarkerTime) + perchIndex * AimPerchMarkerStep;

    /// <summary>
    /// Recovers the perch from a marker lifetime: 4.78 gives round(0.08 / 0.04) = 2 and Perches[2].
    /// The 0.015 tolerance is under half a step, and snipe lifetimes 4.70 to 4.82 never overlap
    /// mine lifetimes 7.51 to 7.71.
    /// </summary>
    internal static bool TryReadAimPerch(float lifetime, bool mine, out float3 perch)
    {
        var perches = mine ? MinePerches : Perches;
        int index = (int)math.round((lifetime - AimMarkerLifetime(0, mine)) / AimPerchMarkerStep);
        if (index >= 0 && index < perches.Length &&
            math.abs(lifetime - AimMarkerLifetime(index, mine)) < 0.015f)
        {
            perch = perches[index];
            return true;
        }
        perch = default;
        return false;
    }

    /// <summary>
    /// Moves the boss home only when the anchor and home are in the room and home has a clear 0.35
    /// circle; its pre-combat and spawn positions are set to home too.
    /// </summary>
    internal bool TryPlaceAtArenaCenter(World world, Entity boss)
    {
        if (!InRoom(RoomAnchor) || !InRoom(_home) || !Walkable(world, _home, ShotClearance))
            return false;
        var manager = world.EntityManager;
        Place(manager, boss, _home);
        if (manager.TryGetComponentData(boss, out AggroConsumer aggro))
        {
            aggro.PreCombatPosition = _home;
            manager.SetComponentData(boss, aggro);
        }
        if (manager.TryGetComponentData(boss, out SpawnTransform spawn))
        {
            spawn.Position = _home;
            manager.SetComponentData(boss, spawn);
        }
        return true;
    }

    /// <summary>
    /// Per-tick driver: returns false once the boss no longer exists or is dead, after cancelling
    /// everything, and true in every other case.
    /// </summary>
    internal bool Update(World world, Entity boss, double now, bool applyDamage)
    {
        var manager = world.EntityManager;
        if (!manager.Exists(boss))
        {
            Cancel(world, boss);
            return false;
        }
        // A boss still spawning is left alone.
        if (manager.HasComponent<SpawnTag>(boss)) return true;
        if (!manager.TryGetComponentData(boss, out Health health) || health.IsDead ||
            health.Value <= 0f || manager.HasComponent<Dead>(boss))
        {
            Cancel(world, boss);
            return false;
        }
        // A disabled boss, or one that leaves the room while mines are planted and is not at a
        // firing position, cancels everything including the minefield.
        if (manager.HasComponent<Disabled>(boss) || mines.Count != 0 &&
            (!manager.TryGetComponentData(boss, out Translation translation) ||
             !InRoom(translation.Value) && !IsFiringPosition(translation.Value)))
        {
            Cancel(world, boss);
            return true;
        }

        // After a wipe the boss returns to full health with a clean threat table.
        if (resetAfterWipe)
        {
            // Cleared first so the heal runs once; Cancel and ResetMira then return the fight to
            // its starting state.
            resetAfterWipe = false;
            Cancel(world, boss);
            ResetMira();
            // Current and recovery health are both set to maximum.
            health.Value = health.MaxRecoveryHealth = health.MaxHealth.Value;
            manager.SetComponentData(boss, health);
            if (manager.HasBuffer<AggroBuffer>(boss)) manager.GetBuffer<AggroBuffer>(boss).Clear();
            if (manager.TryGetComponentData(boss, out AggroConsumer aggro))
            {
                aggro.AggroTarget = default;
                aggro.AlertTarget = default;
                manager.SetComponentData(boss, aggro);
            }
            _log.LogInfo($"JADE_TENTATIVA_REINICIADA chefe={boss}");
            return true;
        }

        // A boss back at full health while idle or after the half-health mark means the fight was
        // reset, so all phase progress is dropped.
        if ((!Active || phaseEnded) && health.MaxHealth.Value > 0f &&
            health.Value >= health.MaxHealth.Value)
        {
            Cancel(world, boss);
            ResetMira();
            return true;
        }

        // Crossing half health runs once: it stops any running snipe round and hands control to
        // the late phase.
        if (!phaseEnded && health.MaxHealth.Value > 0f &&
            health.Value <= EndHealthThreshold * health.MaxHealth.Value)
        {
            phaseEnded = true;
            if (Active) Cancel(world, boss);
            _log.LogInfo($"JADE_MIRA_ENCERRADA chefe={boss} vida={health.Value}/{health.MaxHealth.Value}");
        }

        if (phaseEnded)
        {
            ReadPlayers(manager);
            AdvanceLatePhase(world, boss, health, now, applyDamage);
            return true;
        }

        // Starts a snipe round only once the round rules allow it; a round that is already running
        // keeps advancing.
        if (!Active && !CanBeginRound(health, now)) return true;
        ReadPlayers(manager);
        // A new round needs at least one player in the room.
        if (Active) Advance(world, boss, now, applyDamage);
        else if (players.Count > 0) Begin(world, boss, now);
        return true;
    }

    // Below half health the crossfire alternates with the decoy snipe; below
    // thirty percent the minefield opens a final phase of random attacks.
    private void AdvanceLatePhase(World world, Entity boss, Health health, double now, bool applyDamage)
    {
        // Crossing thirty percent runs once: whatever was running is ended and the minefield is
        // forced as the first final attack.
        if (!minesPhase && players.Count > 0 && health.MaxHealth.Value > 0f &&
            health.Value <= 0.3f * health.MaxHealth.Value)
        {
            minesPhase = true;
            miraAfterCrossfire = false;
            EndMechanic(world, boss);
            StartFinalAttack(world, boss, now, 0);
            return;
        }
        // A running crossfire, minefield or snipe is advanced before any new attack is considered.
        if (crossfireActive)
        {
            AdvanceCrossfire(world, boss, now, applyDamage);
            return;
        }
        if (minesActive)
        {
            AdvanceMines(world, boss, now, applyDamage);
            return;
        }
        if (Active)
        {
            Advance(world, boss, now, applyDamage);
            return;
        }
        // With nobody in the room no new attack starts, though running ones kept advancing above.
        if (players.Count == 0) return;

        if (minesPhase)
        {
            // Picks 0, 1 or 2 at random: minefield, crossfire or snipe.
            if (now >= nextFinalAttackAt)
                StartFinalAttack(world, boss, now, System.Random.Shared.Next(3));
        }
        else if (miraAfterCrossfire)
        {
            miraAfterCrossfire = false;
            Begin(world, boss, now);
        }
        else if (now >= nextCrossfireAt)
        {
            BeginCrossfire(world, boss, now);
        }
    }

    /// <summary>
    /// Launches one final-phase attack and schedules the next pick thirty seconds later, even if
    /// this attack fails to start.
    /// </summary>
    private void StartFinalAttack(World world, Entity boss, double now, int attack)
    {
        nextFinalAttackAt = now + RoundInterval;
        switch (attack)
        {
            case 0:
                BeginMines(world, boss, now);
                break;
            case 1:
                BeginCrossfire(world, boss, now);
                break;
            case 2:
                Begin(world, boss, now);
                break;
        }
        _log.LogInfo($"JADE_FASE_FINAL escolha={attack} próximo_em={RoundInterval}s");
    }

    /// <summary>
    /// True between half and ninety percent health: with 1000 maximum, 900 qualifies, 950 and 500
    /// do not.
    /// </summary>
    internal static bool AtTriggerHealth(Health health) =>
        health.MaxHealth.Value > 0f &&
        health.Value > EndHealthThreshold * health.MaxHealth.Value &&
        health.Value <= 0.9f * health.MaxHealth.Value;

    /// <summary>
    /// The first round waits for the ninety percent mark; later rounds need only health above half
    /// and thirty seconds since the last start.
    /// </summary>
    internal bool CanBeginRound(Health health, double now)
    {
        if (phaseEnded || Active || now < nextRoundAt) return false;
        if (nextRoundAt != 0d)
            return health.MaxHealth.Value > 0f &&
                health.Value > EndHealthThreshold * health.MaxHealth.Value;
        return AtTriggerHealth(health);
    }

    /// <summary>
    /// Leaves nextMiraPair alone, so perch rotation carries on across attempts.
    /// </summary>
    private void ResetMira()
    {
        nextRoundAt = 0d;
        phaseEnded = false;
        previousDummy = null;
        nextCrossfireAt = 0d;
        miraAfterCrossfire = false;
        minesPhase = false;
        nextFinalAttackAt = 0d;
    }

    /// <summary>
    /// Starts a two-shot snipe round from a pair of opposite perches; a failure at any step leaves
    /// the boss restored.
    /// </summary>
    internal void Begin(World world, Entity boss, double now)
    {
        var manager = world.EntityManager;
        // Set before the checks, so a failed start still waits thirty seconds.
        nextRoundAt = now + RoundInterval;
        // Maps nextMiraPair 0, 1, 2, 3 to start perches 0, 2, 1, 3.
        miraStartIndex = (nextMiraPair & 1) * 2 + ((nextMiraPair >> 1) & 1);
        if (!manager.TryGetComponentData(boss, out AiMoveSpeeds original)) return;
        // Both perches of the round must have a clear 0.35 circle.
        if (!Walkable(world, MiraPerch(0), ShotClearance) || !Walkable(world, MiraPerch(1), ShotClearance))
        {
            _log.LogWarning("JADE_MIRA um dos pontos superiores está obstruído.");
            return;
        }

        originalSpeeds = original;
        if (manager.TryGetComponentData(boss, out BuffableFlagState flags))
        {
            originalFlags = flags.Value._Value & BossLocks &
                ~AngelWave.ReadBuffLocks(manager, boss, BossLocks);
        }
        shot = 0;
        AngelWave.InterruptNativeCast(world, boss);
        if (PrepareShot(world, boss, now))
        {
            // The pair rotates only after a successful first shot setup.
            nextMiraPair = (nextMiraPair + 1) % Perches.Length;
            return;
        }
        // PrepareShot found no usable decoy, so the saved speeds and flags are restored at once.
        EndMechanic(world, boss);
    }

    // Choose a target player and a decoy spot the player can hide behind, then
    // start the telegraphed snipe from the current perch.
    private bool PrepareShot(World world, Entity boss, double now)
    {
        // Picks a target and a reachable decoy spot, then places the boss, the decoy and the aim
        // marker and forces the snipe cast.
        var manager = world.EntityManager;
        var perch = MiraPerch(shot);
        // One time in five the closer decoy rings are searched first.
        bool preferNear = System.Random.Shared.Next(5) == 0;
        // Starting at a random index and wrapping spreads target choice across players.
        int first = System.Random.Shared.Next(players.Count);
        for (int i = 0; i < players.Count; i++)
        {
            var (victim, _, position) = players[(first + i) % players.Count];
            // With several players the previous target is skipped unless it is the last candidate
            // left.
            if (players.Count > 1 && victim == target && i + 1 < players.Count) continue;
            // The first shot also demands that the second perch can find a decoy for the hiding
            // spot chosen now.
            float3? following = shot == 0 ? MiraPerch(1) : null;
            if (!FindDummy(world, perch, position, previousDummy, following, preferNear,
                    out dummyPoint, out var behind)) continue;

            target = victim;
            Place(manager, boss, perch);
            HoldBoss(manager, boss, position);
            var yaw = AimRotation(perch, position);
            dummy = CreateVampireDummy(world, dummyPoint, yaw);
            trace = TristanSignal.PublishJadeAim(world, target, boss, position,
                AimMarkerLifetime(MiraPerchIndex(shot), false), players);
            // If either the decoy or the marker is missing the round fails; the caller's
            // EndMechanic destroys whichever was created.
            if (dummy == Entity.Null || trace == Entity.Null) return false;
            previousDummy = dummyPoint;
            StartSnipe(world, boss, target);
            // The shot resolves TelegraphTime, four seconds, after the setup.
            fireAt = now + TelegraphTime;
            foreach (var (candidate, user, _) in players)
                Tell(manager, user, candidate == target
                    ? $"Mira Traída {shot + 1}/2! Fique atrás do boneco marcado em 4 segundos."
                    : $"Mira Traída {shot + 1}/2! Saia da linha entre Jade e o boneco.");
            _log.LogInfo($"JADE_MIRA tiro={shot + 1} chefe={boss} alvo={target} origem={perch} boneco={dummyPoint} distância={math.distance(position.xz, dummyPoint.xz):F2} atras={behind}");
            return true;
        }
        _log.LogWarning($"JADE_MIRA sem posição acessível para o boneco no tiro {shot + 1}.");
        return false;
    }

    // Follow the target until the shot fires; if the decoy does not take the
    // shot, the whole room is hit.
    internal void Advance(World world, Entity boss, double now, bool applyDamage)
    {
        var manager = world.EntityManager;
        // Looked up each tick; it is -1 when the target has left the room or died.
        int targetIndex = players.FindIndex(player => player.Entity == target);
        // Boss aim and the aim marker follow the target's live position until the shot fires.
        if (manager.TryGetComponentData(target, out Translation targetPosition))
        {
            HoldBoss(manager, boss, targetPosition.Value);
            if (manager.Exists(trace)) manager.SetComponentData(trace, targetPosition);
        }
        if (now < fireAt) return;
        // A decoy removed before the shot ends the round without damage.
        if (!manager.Exists(dummy))
        {
            _log.LogWarning("JADE_MIRA boneco removido antes do disparo.");
            EndMechanic(world, boss);
            return;
        }

        // A target missing from the roster counts as a miss.
        bool hit = targetIndex >= 0 &&
            BonecoReceivesShot(MiraPerch(shot), players[targetIndex].Position, dummyPoint, players);
        // The shot sound plays at the muzzle above the current perch.
        TristanSignal.PublishJadeShotSound(world, MineMuzzle(MiraPerch(shot)));
        _log.LogInfo($"JADE_DISPARO tiro={shot + 1} acertou_boneco={hit} jogadores={players.Count}");
        EndSnipe(world, boss);
        ClearShot(manager);
        if (!hit)
        {
            foreach (var (victim, user, _) in players)
            {
                Tell(manager, user, "Jade errou o boneco. A arena foi atingida.");
                if (!applyDamage || !manager.TryGetComponentData(victim, out Health health) ||
                    health.IsDead || health.Value <= 0f) continue;
                // Each living player is marked for the wipe respawn before being killed by the
                // boss.
                DungeonWolfScope.MarkJadeWipeRespawn(world, victim);
                StatChangeUtility.KillEntity(manager, victim, boss, world.Time.ElapsedTime,
                    StatChangeReason.VampiricCurse, true);
            }
            // The heal-and-reset runs on the next Update only when damage was applied to someone
            // present.
            resetAfterWipe = applyDamage && players.Count > 0;
            EndMechanic(world, boss);
            return;
        }

        foreach (var (_, user, _) in players) Tell(manager, user, "Jade atingiu o boneco!");
        // A successful first shot moves straight to the second shot from the opposite perch; a
        // second shot or a failed setup ends the round.
        if (shot == 0)
        {
            shot++;
            if (PrepareShot(world, boss, now)) return;
        }
        EndMechanic(world, boss);
    }

    // The decoy takes the shot when the ray reaches it before any player.
    internal static bool BonecoReceivesShot(float3 perch, float3 aimedAt, float3 decoy,
        List<(Entity Entity, Entity User, float3 Position)> roster)
    {
        // The ray runs from the muzzle, 1.5 above the perch, to 0.95 above the aimed-at player.
        var muzzle = perch + new float3(0f, MuzzleHeight, 0f);
        var aim = aimedAt + new float3(0f, AimHeight, 0f);
        // The decoy is a cylinder of radius 0.95 and height 2.1 at its position; a ray that misses
        // it counts as a miss.
        float decoyHit = FirstHit(muzzle, aim, decoy, 0.95f, 0f, 2.1f);
        if (!math.isfinite(decoyHit)) return false;
        foreach (var (_, _, position) in roster)
        {
            // Player cylinders have radius 0.47 and height 1.85; any player, the target included,
            // entered at or before the decoy blocks it.
            if (FirstHit(muzzle, aim, position, 0.47f, 0f, 1.85f) <= decoyHit) return false;
        }
        return true;
    }

    // Fraction along the segment where it first enters the vertical cylinder
    // around point, or infinity when it misses.
    private static float FirstHit(float3 from, float3 to, float3 point, float radius,
        float bottom, float top)
    {
        // Solves the ray-circle quadratic in the xz plane, then intersects the result with the
        // height band. Example: from (-2, 0) to (2, 0) against a unit circle at the origin gives
        // entry 0.25 and exit 0.75.
        float3 delta = to - from;
        float2 offset = from.xz - point.xz;
        float lengthSq = math.lengthsq(delta.xz);
        // A segment with almost no horizontal length never counts as a hit.
        if (lengthSq < 0.001f) return float.PositiveInfinity;
        float half = math.dot(offset, delta.xz);
        float discriminant = half * half - lengthSq * (math.lengthsq(offset) - radius * radius);
        if (discriminant < 0f) return float.PositiveInfinity;
        float root = math.sqrt(discriminant);
        // Clamped to the segment, so a start inside the cylinder enters at 0.
        float enter = math.max(0f, (-half - root) / lengthSq);
        float exit = math.min(1f, (-half + root) / lengthSq);
        // For a sloped segment the fractions at the cylinder's bottom and top narrow the
        // horizontal interval.
        if (math.abs(delta.y) > 0.001f)
        {
            float low = (point.y + bottom - from.y) / delta.y;
            float high = (point.y + top - from.y) / delta.y;
            enter = math.max(enter, math.min(low, high));
            exit = math.min(exit, math.max(low, high));
        }
        else if (from.y < point.y + bottom || from.y > point.y + top)
        {
            // A level segment outside the height band never hits.
            return float.PositiveInfinity;
        }
        return enter <= exit ? enter : float.PositiveInfinity;
    }

    /// <summary>
    /// A position counts as in the room when it is finite, within 1.5 units of the home level and
    /// over a floor of this room, with exceptions for the arena centre block.
    /// </summary>
    internal bool InRoom(float3 position)
    {
        if (!math.all(math.isfinite(position)) || math.abs(position.y - _home.y) > MuzzleHeight)
            return false;
        // The third slot receives the floor object from the reflected call.
        object?[] arguments = { _heart, position, null };
        if (_floorAt.Invoke(null, arguments) is bool found && found &&
            _floorRoom.GetValue(arguments[2]) is Entity room)
        {
            if (room == _room) return true;
            // A tile of another room only counts inside the arena's centre
            // block, and only when it is not at the home level.
            if (!IsArenaCenterBlock(position)) return false;
            // A floor with no room inside the centre block still counts.
            if (room == Entity.Null) return true;
            return _floorRoom.DeclaringType?.GetProperty("Position")?.GetValue(arguments[2]) is float3 floorPosition &&
                math.abs(floorPosition.y - _home.y) > MuzzleHeight;
        }
        // With no floor found, only the centre block counts.
        return IsArenaCenterBlock(position);
    }

    /// <summary>
    /// Uses the 5-unit grid cell that holds home: home x -1159.14, z -467.43 divide to -231.83 and
    /// -93.49, flooring to cell (-232, -94), which covers x from -1160 to -1155 and z from -470 to
    /// -465.
    /// </summary>
    private bool IsArenaCenterBlock(float3 position)
    {
        return math.distancesq(_home, GroundPosition) < 0.0001f &&
            math.abs(position.y - _home.y) <= MuzzleHeight &&
            math.all(math.floor(position.xz / 5f) ==
                math.floor(_home.xz / 5f));
    }

    /// <summary>
    /// True when a circle of the given radius at the point's height level is free of world
    /// collision; a collision map is built and released on every call.
    /// </summary>
    private static bool Walkable(World world, float3 point, float radius)
    {
        if (!AngelWave.TryGetRoomTiles(world, out var roomTiles)) return false;

        var polygon = TileCollisionHelper.CreateLinePolygon();
        try
        {
            var map = TileCollisionHelper.CreateMapData(polygon, roomTiles);
            return !TileMapCollisionMath.CheckStaticCircle(
                ref map, point.xz, TileLayerUtility.GetHeightLevel(point.y), radius,
                MapCollisionFlags.CollidesWorld);
        }
        finally { polygon.Dispose(); }
    }

    /// <summary>
    /// Moves a unit instantly: LastTranslation gets the same point, velocity is zeroed and any path
    /// buffer cleared, so the unit neither glides from its old spot nor resumes an old path.
    /// </summary>
    private static void Place(EntityManager manager, Entity unit, float3 point)
    {
        manager.SetComponentData(unit, new Translation { Value = point });
        if (manager.HasComponent<LastTranslation>(unit))
            manager.SetComponentData(unit, new LastTranslation { Value = point });
        if (manager.HasComponent<Velocity>(unit))
            manager.SetComponentData(unit, new Velocity());
        if (manager.HasBuffer<PathBuffer>(unit))
            manager.GetBuffer<PathBuffer>(unit).Clear();
    }

    private static void Tell(EntityManager manager, Entity user, string message)
    {
        // Messages go only to connected users.
        if (!manager.TryGetComponentData(user, out User player) || !player.IsConnected) return;
        var text = new FixedString512Bytes(message);
        ServerChatUtils.SendSystemMessageToClient(manager, player, ref text);
    }

    // Plant a native mine on every open arena tile, without its own hit,
    // damage or lifetime.
    private void PlantMines(World world, Entity boss)
    {
        // Mines are planted once per minefield; later minefield attacks reuse them.
        if (mines.Count != 0) return;
        var script = world.GetExistingSystemManaged<ServerScriptMapper>();
        if (script == null) return;
        var server = script.GetServerGameManager();
        var manager = world.EntityManager;
        var tiles = ReadArenaTiles();
        // The home point is added as a mine site when it lies in the centre block.
        if (IsArenaCenterBlock(_home)) tiles.Add(_home);
        foreach (var tile in tiles)
        {
            if (IsMineSite(world, tile))
            {
                // Spawned through the server game manager with the boss as the first argument; a
                // spawn that does not exist is skipped.
                var mine = server.InstantiateEntityImmediate(boss, new PrefabGUID(NativeMinePrefab));
                if (!manager.Exists(mine)) continue;
                mines.Add((tile, mine));
                manager.SetComponentData(mine, new EntityOwner { Owner = boss });
                manager.RemoveComponent<GetTranslationOnSpawn>(mine);
                manager.RemoveComponent<GetOwnerRotation>(mine);
                manager.RemoveComponent<GetOwnerRotationOnlyOnSpawnTag>(mine);
                // The native hit, damage, knockback and gameplay-event components are removed so a
                // mine does nothing on its own until this code publishes a blast.
                manager.RemoveComponent<HitColliderCast>(mine);
                manager.RemoveComponent<DealDamageOnGameplayEvent>(mine);
                manager.RemoveComponent<ApplyKnockbackOnGameplayEvent>(mine);
                manager.RemoveComponent<CreateGameplayEventsOnHit>(mine);
                manager.RemoveComponent<CreateGameplayEventsOnSpawn>(mine);
                // The mine stays until it is despawned explicitly.
                manager.SetComponentData(mine, new LifeTime { Duration = 0f, EndAction = LifeTimeEndAction.None });
                // Placed last, after the spawn-time position components are gone, so the tile
                // position sticks.
                Place(manager, mine, tile);
            }
        }
    }

    /// <summary>
    /// A tile is a mine site when it and the points 2.65 units away on both axes are in the room
    /// and it has a clear 0.85 circle.
    /// </summary>
    private bool IsMineSite(World world, float3 point) => InRoom(point) &&
        InRoom(point + new float3(2.65f, 0, 0)) &&
        InRoom(point - new float3(2.65f, 0, 0)) &&
        InRoom(point + new float3(0, 0, 2.65f)) &&
        InRoom(point - new float3(0, 0, 2.65f)) &&
        Walkable(world, point, 0.85f);

    /// <summary>
    /// Starts a minefield round: mines are planted, a perch and target mine are chosen at random
    /// among the legal pairs, and the shot follows after a six-second warning.
    /// </summary>
    private void BeginMines(World world, Entity boss, double now)
    {
        var manager = world.EntityManager;
        // Without movement speeds to save the minefield does not start, and nothing is planted.
        if (!manager.TryGetComponentData(boss, out AiMoveSpeeds original)) return;
        PlantMines(world, boss);

        // Pair every usable perch with every mine whose interception point a
        // player in the arena can actually reach.
        var legalMinePerches = new List<(int TargetPerch, int Mine)>();
        for (int perch = 0; perch < MinePerches.Length; perch++)
        {
            var candidatePerch = MinePerches[perch];
            // Blocked perches are skipped.
            if (!Walkable(world, candidatePerch, ShotClearance)) continue;
            for (int site = 0; site < mines.Count; site++)
            {
                var candidateMine = mines[site].Position;
                // A mine within 5 units horizontally of the perch is skipped.
                if (math.distancesq(candidatePerch.xz, candidateMine.xz) < 25f) continue;
                // The interception point lies 86 percent of the way from the muzzle to the mine,
                // then drops to the mine's height: a mine 10 units away gives a point 8.6 units
                // from the perch and 1.4 from the mine.
                var candidateAim = math.lerp(MineMuzzle(candidatePerch), MineGround(candidateMine), 0.86f);
                candidateAim.y = candidateMine.y;
                // That point must be in the room with a clear 0.5 circle and an open line to the
                // mine.
                if (!InRoom(candidateAim) || !Walkable(world, candidateAim, 0.5f) ||
                    !ClearSegment(world, candidateAim, candidateMine)) continue;
                foreach (var (_, _, playerPosition) in players)
                {
                    // At least one player must be within 9 units of the point with a route to it.
                    if (math.distancesq(playerPosition.xz, candidateAim.xz) <= 81f &&
                        HasRoute(world, playerPosition, candidateAim))
                    {
                        legalMinePerches.Add((perch, site));
                        break;
                    }
                }
            }
        }
        if (legalMinePerches.Count == 0)
        {
            _log.LogWarning("JADE_MINAS sem mina acessível a partir dos jogadores na arena.");
            return;
        }

        // Each legal pair is equally likely, so perches with more reachable mines come up more
        // often.
        var selected = legalMinePerches[System.Random.Shared.Next(legalMinePerches.Count)];
        targetMine = selected.Mine;
        minePerch = MinePerches[selected.TargetPerch];
        var minePosition = mines[targetMine].Position;
        // The marker lifetime encodes the chosen perch index for TryReadAimPerch.
        mineAim = TristanSignal.PublishJadeAim(
            world, Entity.Null, boss, minePosition, AimMarkerLifetime(selected.TargetPerch, true), players);
        // A failed marker drops only the marker and shot entities; planted mines stay.
        if (mineAim == Entity.Null) { ClearMines(manager); return; }

        // Speeds and flags are saved only after the marker exists, so an earlier return leaves the
        // boss untouched.
        originalSpeeds = original;
        if (manager.TryGetComponentData(boss, out BuffableFlagState flags))
            originalFlags = flags.Value._Value & BossLocks &
                ~AngelWave.ReadBuffLocks(manager, boss, BossLocks);
        minesActive = true;
        mineFireAt = now + MineWarningSeconds;
        // Zero marks that the shot has not yet been fired.
        mineImpactAt = 0;

        AngelWave.InterruptNativeCast(world, boss);
        HoldBossAt(manager, boss, minePerch, mines[targetMine].Position);
        foreach (var (_, candidate, _) in players) Tell(manager, candidate, "Campo Minado! Intercepte o tiro na linha vermelha. Se tocar o chão, a arena inteira explode!");
        _log.LogInfo($"JADE_MINAS total={mines.Count} ponto={selected.TargetPerch + 1} origem={minePerch} alvo={mines[targetMine].Position}");
    }

    /// <summary>
    /// Waits for the warning, fires the shot, then sweeps its path each tick against player
    /// cylinders until someone intercepts it or it lands.
    /// </summary>
    private void AdvanceMines(World world, Entity boss, double now, bool applyDamage)
    {
        var manager = world.EntityManager;
        var roundTarget = mines[targetMine].Position;
        HoldBossAt(manager, boss, minePerch, roundTarget);

        if (mineImpactAt == 0)
        {
            // During the warning only the boss hold runs.
            if (now < mineFireAt) return;
            TristanSignal.Destroy(manager, mineAim);
            mineAim = Entity.Null;
            TristanSignal.PublishJadeShotSound(world, MineMuzzle(minePerch));
            // The shot marker uses the mine position and MineShotMarkerTime with the boss passed
            // along.
            mineShot = TristanSignal.PublishJadeMine(world, roundTarget, MineShotMarkerTime, boss);
            mineShotStartedAt = now;
            // The sweep begins on the next tick.
            mineImpactAt = now + MineShotSeconds;
            mineProgress = 0;
            return;
        }

        // Progress is elapsed time over 0.35 s, clamped to 0..1.
        float checkedProgress = math.saturate((float)((now - mineShotStartedAt) / MineShotSeconds));
        var origin = MineMuzzle(minePerch);
        var impact = MineGround(roundTarget);
        // Only the stretch flown since the last tick is tested, from the stored progress to the
        // new one.
        var fromPreviousFrame = math.lerp(origin, impact, mineProgress);
        var atNewFrame = math.lerp(origin, impact, checkedProgress);
        bool intercepted = false;
        foreach (var (_, _, position) in players)
        {
            float along = FirstHit(fromPreviousFrame, atNewFrame, position,
                HitRadius, 0f, InterceptionHeight);
            // On the final tick a player touched only at the very end of the stretch, at the
            // ground point, is ignored, so standing on the mine does not count as intercepting.
            if (math.isfinite(along) && checkedProgress >= 1f && along >= 0.999f)
            continue;
            if (math.isfinite(along)) { intercepted = true; break; }
        }
        mineProgress = checkedProgress;
        // With no interception, the shot keeps flying until its impact time.
        if (!intercepted && now < mineImpactAt) return;

        _log.LogInfo($"JADE_MINAS_DISPARO interceptado={intercepted} tocou_chao={!intercepted} jogadores={players.Count}");
        // Intercepting ends the mechanic while the mines stay planted for later minefield attacks.
        if (intercepted)
        {
            foreach (var (_, user, _) in players) Tell(manager, user, "Tiro interceptado! As minas continuam armadas.");
            EndMechanic(world, boss);
            return;
        }
        // Blast markers are published for every planted mine.
        foreach (var (trigger, _) in mines)
            TristanSignal.PublishJadeMine(world, trigger, MineBlastMarkerTime);
        // Each living player is marked for the wipe respawn and killed, as with a missed snipe.
        foreach (var (victim, user, _) in players)
        {
            Tell(manager, user, "O tiro tocou o chão. A sala inteira explodiu!");
            if (!applyDamage || !manager.TryGetComponentData(victim, out Health health) ||
                health.IsDead || health.Value <= 0f) continue;
            DungeonWolfScope.MarkJadeWipeRespawn(world, victim);
            StatChangeUtility.KillEntity(manager, victim, boss, world.Time.ElapsedTime,
                StatChangeReason.VampiricCurse, true);
        }
        // The heal-and-reset runs on the next Update only when damage was applied to someone
        // present.
        resetAfterWipe = applyDamage && players.Count > 0;
        EndMechanic(world, boss);
    }

    internal static float3 MineMuzzle(float3 perch) =>
        perch + new float3(0f, MuzzleHeight, 0f);

    /// <summary>
    /// Lifts the ground point 0.04 above the tile.
    /// </summary>
    internal static float3 MineGround(float3 point) => point + new float3(0, 0.04f, 0);

    /// <summary>
    /// Checks an entity against the planted mines by identity.
    /// </summary>
    internal bool HasMine(Entity entity) => mines.Exists(mine => mine.Entity == entity);

    /// <summary>
    /// Within 1.5 units of ground height and 35 units horizontally of the arena centre.
    /// </summary>
    internal static bool NearMineArena(float3 position) =>
        math.abs(position.y - GroundPosition.y) <= MuzzleHeight &&
        math.distancesq(position.xz, GroundPosition.xz) <= 35 * 35;

    /// <summary>
    /// Removes only the aim and shot markers and clears the minefield flag; planted mines are left
    /// to ClearMinefield.
    /// </summary>
    private void ClearMines(EntityManager manager)
    {
        TristanSignal.Destroy(manager, mineAim);
        TristanSignal.Destroy(manager, mineShot);
        minesActive = false;
        mineAim = mineShot = Entity.Null;
    }

    /// <summary>
    /// Despawns every planted mine and empties the list even when some were already gone; only the
    /// removed ones are counted in the log.
    /// </summary>
    private void ClearMinefield(EntityManager manager)
    {
        int cleared = 0;
        foreach (var (_, mine) in mines)
        {
            if (DespawnMine(manager, mine)) cleared++;
        }
        mines.Clear();
        if (cleared != 0)
            _log.LogInfo($"JADE_MINAS_CAMPO_ENCERRADO removidas={cleared}");
    }

    // A mine that is already being destroyed is left alone.
    internal static bool DespawnMine(EntityManager manager, Entity mine)
    {
        // Mines that no longer exist or are already past the Alive destroy state are skipped and
        // not counted.
        if (!manager.Exists(mine) || manager.TryGetComponentData(mine, out DestroyState state) &&
            state.Value != DestroyStateEnum.Alive)
            return false;
        // A disabled mine is destroyed directly; others go through the shared destroy helper.
        if (manager.HasComponent<Disabled>(mine)) manager.DestroyEntity(mine);
        else TristanSignal.Destroy(manager, mine);
        return true;
    }

    /// <summary>
    /// Searches rings of candidate spots around the player for a decoy with a hiding spot behind
    /// it, testing the near rings first when preferNear is set and the far rings first otherwise.
    /// </summary>
    private bool FindDummy(World world, float3 origin, float3 near, float3? avoid,
        float3? followingPerch, bool preferNear, out float3 point, out float3 behind)
    {
        int firstValue = System.Random.Shared.Next(144);
        float firstAngle = System.Random.Shared.NextSingle() * 2f * MathF.PI;
        // Each of the two passes runs 72 near candidates or 144 far ones, depending on which ring
        // set that pass uses.
        for (int pass = 0; pass < 2; pass++)
        for (int attempt = 0; attempt < (pass == 0 == preferNear ? 72 : 144); attempt++)
        {
            bool nearRings = pass == 0 == preferNear;
            int valueCount = nearRings ? 72 : 144;
            // Stepping by 29, which shares no factor with 72 or 144, visits every candidate of a
            // pass once in a scattered order.
            int value = (firstValue + attempt * 29) % valueCount;
            // value % 24 picks one of 24 directions 15 degrees apart, turned by a random start
            // angle.
            float direction = firstAngle + (value % 24) * (2f * MathF.PI / 24f);
            // Near radii are 1.2, 2.15 and 3.1 units; far radii are 4 to 9 units in whole steps,
            // from the integer division value / 24.
            float radius = nearRings
                ? 1.2f + value / 24 * 0.95f
                : 4f + value / 24;
            point = near + new float3(MathF.Cos(direction), 0, MathF.Sin(direction)) * radius;

            // The hiding spot lies straight behind the decoy as seen from Jade.
            float2 outward = math.normalizesafe(point.xz - origin.xz);
            // The hiding spot is 2.2 units past the decoy, away from the shooter.
            behind = point + new float3(outward.x, 0, outward.y) * 2.2f;
            // Decoys within 2 units of the previous one are rejected.
            if (avoid is float3 previous && math.distancesq(point.xz, previous.xz) < 4f)
                continue;
            // The decoy needs an open site, the hiding spot must be reachable within 9 units of
            // the player, and a ray from the muzzle to the hiding spot must pass through the
            // decoy.
            if (!IsOpenDecoySite(world, point) || !InRoom(behind) ||
                !Walkable(world, behind, 0.5f) ||
                math.distancesq(near.xz, behind.xz) > 81f ||
                !HasRoute(world, near, behind) ||
                !math.isfinite(FirstHit(origin + new float3(0, MuzzleHeight, 0),
                    behind + new float3(0, AimHeight, 0), point, 0.95f, 0, 2.1f)))
                continue;

            // The following shot must also find a decoy from the next perch.
            if (followingPerch is float3 source &&
                !FindDummy(world, source, behind, point, null, false, out _, out _))
                continue;
            // The first candidate that passes every check wins.
            return true;
        }
        // Both outputs are cleared when no candidate qualifies.
        behind = point = default;
        return false;
    }

    // A straight path, or an L-shaped one through one of the two corners.
    private static bool HasRoute(World world, float3 from, float3 to)
    {
        // Routes are tested only with three sampled points per leg, so short obstacles between
        // samples can slip through.
        if (ClearSegment(world, from, to)) return true;
        // L-shaped detours are tried only when the horizontal Manhattan distance is at most 9.5
        // units.
        if (math.abs(from.x - to.x) + math.abs(from.z - to.z) > 9.5f)
            return false;
        foreach (var knee in new[] { new float3(from.x, from.y, to.z),
                                     new float3(to.x, from.y, from.z) })
        {
            // The corner itself needs a clear 0.4 circle, plus each leg.
            if (Walkable(world, knee, 0.4f) &&
                ClearSegment(world, from, knee) && ClearSegment(world, knee, to))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Samples the segment at 25, 50 and 75 percent with 0.4 circles; the end points are not
    /// tested.
    /// </summary>
    private static bool ClearSegment(World world, float3 from, float3 to) =>
        Walkable(world, math.lerp(from, to, 0.25f), 0.4f) &&
        Walkable(world, math.lerp(from, to, 0.5f), 0.4f) &&
        Walkable(world, math.lerp(from, to, 0.75f), 0.4f);

    /// <summary>
    /// Like a mine site, but the decoy spot itself needs a full 2.65-unit clear circle.
    /// </summary>
    internal bool IsOpenDecoySite(World world, float3 point) => InRoom(point) &&
        InRoom(point + new float3(2.65f, 0, 0)) &&
        InRoom(point - new float3(2.65f, 0, 0)) &&
        InRoom(point + new float3(0, 0, 2.65f)) &&
        InRoom(point - new float3(0, 0, 2.65f)) &&
        Walkable(world, point, 2.65f);

    /// <summary>
    /// Spawns the decoy dummy from its named prefab at the point, facing the shooter; it lasts five
    /// seconds and cannot be killed.
    /// </summary>
    private Entity CreateVampireDummy(World world, float3 point, quaternion yaw)
    {
        var manager = world.EntityManager;
        // The decoy prefab is found by name; when it is missing the caller gets Entity.Null and
        // the round fails.
        var lookup = PrefabCollectionSystem.GetPrefabLookupMap(world);
        if (!lookup.TryGetPrefabGuidWithName(DecoyPrefabName, out var guid) ||
            !lookup.GuidToEntityMap.TryGetValue(guid, out var prefab))
        {
            _log.LogWarning($"JADE_BONECO prefab não encontrado {DecoyPrefabName}");
            return Entity.Null;
        }

        var clone = manager.Instantiate(prefab);
        try
        {
            Place(manager, clone, point);
            manager.SetComponentData(clone, new Rotation { Value = yaw });
            // Move the clone's tile footprint along with it.
            var cloneTile = (int2)math.floor(point.xz * 2f) + 6400;
            // The tile is floor(position * 2) + 6400 on each axis: x -1157.3 gives floor(-2314.6)
            // + 6400 = 4085.
            if (manager.TryGetComponentData(clone, out TilePosition dummyTile))
            {
                dummyTile.Tile = cloneTile; dummyTile.CompressedHeight = 0;
                manager.SetComponentData(clone, dummyTile);
            }
            if (manager.TryGetComponentData(clone, out TileBounds bounds))
            {
                // Tile bounds shrink to that single tile.
                bounds.Value = new BoundsMinMax { Min = cloneTile, Max = cloneTile };
                manager.SetComponentData(clone, bounds);
            }
            if (manager.TryGetComponentData(clone, out StaticTransformCompatible staticState))
            {
                // Static-transform data gets the same position and rotation.
                staticState.SetNonStaticTransform(new Translation { Value = point },
                    new Rotation { Value = yaw });
                manager.SetComponentData(clone, staticState);
            }
            // The instantiated copy is enabled.
            manager.RemoveComponent<Disabled>(clone);
            if (!manager.HasComponent<LifeTime>(clone)) manager.AddComponent<LifeTime>(clone);
            if (!manager.HasComponent<Age>(clone)) manager.AddComponent<Age>(clone);
            manager.SetComponentData(clone, new Age());
            // Five seconds outlasts the four-second telegraph, and ClearShot removes it sooner
            // once the shot resolves.
            manager.SetComponentData(clone, new LifeTime
            {
                Duration = 5f,
                EndAction = LifeTimeEndAction.Destroy,
            });
            // Immortal keeps stray damage from removing the decoy before the shot.
            if (!manager.HasComponent<Immortal>(clone)) manager.AddComponent<Immortal>(clone);
            manager.SetComponentData(clone, new Immortal { IsImmortal = true });
            return clone;
        }
        catch
        {
            // Any failure while setting up destroys the half-made clone before rethrowing.
            TristanSignal.Destroy(manager, clone);
            throw;
        }
    }

    // Force Jade's native snipe cast at the victim, with a longer cast time
    // and without its spawned effects; both are restored afterwards.
    private void StartSnipe(World world, Entity boss, Entity victim)
    {
        // Any missing piece returns without changes, and then the boss simply does not play the
        // cast.
        var manager = world.EntityManager;
        var script = world.GetExistingSystemManaged<ServerScriptMapper>();
        if (script == null) return;
        var lookup = PrefabCollectionSystem.GetPrefabLookupMap(world);
        if (!lookup.TryGetPrefabGuidWithName(SnipeGroupName, out var group) ||
            !lookup.TryGetPrefabGuidWithName(SnipeCastName, out var cast)) return;

        var server = script.GetServerGameManager();
        // The normal snipe is looked up first, and the hard names only when that fails.
        var scripted = ResolveSnipeCast(manager, boss, group, cast);
        // The hard variant of the boss carries the snipe under its own names.
        if (!manager.Exists(scripted) &&
            lookup.TryGetPrefabGuidWithName(SnipeHardGroupName, out var hardGroup) &&
            lookup.TryGetPrefabGuidWithName(SnipeHardCastName, out var hardCast))
        {
            var hardScripted = ResolveSnipeCast(manager, boss, hardGroup, hardCast);
            if (manager.Exists(hardScripted))
            {
                group = hardGroup;
                scripted = hardScripted;
            }
        }

        AbilityCastTimeData time = default;
        DynamicBuffer<AbilitySpawnPrefabOnCast> spawns;
        AggroConsumer aggro = default;
        // The cast must be a live entity, not a prefab, with a spawn buffer and cast-time data.
        if (!manager.Exists(scripted) || manager.HasComponent<Prefab>(scripted) ||
            !manager.HasBuffer<AbilitySpawnPrefabOnCast>(scripted) ||
            !manager.TryGetComponentData(scripted, out time))
        { _log.LogWarning($"JADE_SNIPE instância indisponível chefe={boss} habilidade={scripted}"); return; }

        // Stored before the override, so RestoreSnipe can undo it.
        scriptedCast = scripted;
        originalCastTime = time;
        // Five seconds of cast time outlasts the four-second telegraph.
        time.MaxCastTime = new ModifiableFloat(5f);
        manager.SetComponentData(scripted, time);
        spawns = manager.GetBuffer<AbilitySpawnPrefabOnCast>(scripted);
        foreach (var spawn in spawns) originalCastSpawns.Add(spawn);
        // The native cast's spawned effects are emptied; the shot's outcome is decided by
        // BonecoReceivesShot.
        spawns.Clear();
        if (manager.TryGetComponentData(boss, out aggro))
        {
            // The cast is aimed at the victim through the boss's aggro target.
            aggro.AggroTarget = new NetworkedEntity(false, victim);
            manager.SetComponentData(boss, aggro);
        }
        server.ForceCastAbilityGroup(boss, group);
        _log.LogInfo($"JADE_SNIPE_SOLICITADO chefe={boss} habilidade={scripted}");
    }

    // Walk host -> ability-group slot -> ability states to find the cast.
    private static Entity ResolveSnipeCast(EntityManager manager, Entity boss,
        PrefabGUID group, PrefabGUID cast)
    {
        // Walks the boss's ability-group slots to the slot holding the group, then that slot's
        // state entities, returning the state whose id matches the cast.
        if (!manager.HasBuffer<AbilityGroupSlotBuffer>(boss)) return Entity.Null;
        foreach (var slot in manager.GetBuffer<AbilityGroupSlotBuffer>(boss, true))
        {
            if (slot.BaseAbilityGroupOnSlot != group) continue;
            var link = slot.GroupSlotEntity;
            // Slots whose linked entity has no runtime slot data are skipped.
            if (!manager.TryGetComponentData(link.GetEntityOnServer(), out AbilityGroupSlot runtime))
                continue;
            var states = runtime.StateEntity.GetEntityOnServer();
            if (!manager.Exists(states) || !manager.HasBuffer<AbilityStateBuffer>(states)) continue;
            foreach (var item in manager.GetBuffer<AbilityStateBuffer>(states, true))
            {
                link = item.StateEntity;
                var ability = link.GetEntityOnServer();
                if (manager.TryGetComponentData(ability, out AbilityState state) &&
                    state.AbilityId == cast) return ability;
            }
        }
        // Entity.Null when no slot or state matches.
        return Entity.Null;
    }

    /// <summary>
    /// Null never matches, so nothing counts as scripted while no snipe is overridden.
    /// </summary>
    internal bool IsScriptedSnipe(Entity ability) => ability != Entity.Null && ability == scriptedCast;

    private void EndSnipe(World world, Entity boss)
    {
        // Nothing to undo when no snipe is overridden.
        if (scriptedCast == Entity.Null) return;
        var manager = world.EntityManager;
        if (manager.Exists(boss))
        {
            AngelWave.InterruptNativeCast(world, boss);
            // A pending forced cast group is cleared so the boss does not start the snipe again.
            if (manager.TryGetComponentData(boss, out AbilityBar_Shared bar) &&
                bar.ForceCastGroup.GuidHash != 0)
            {
                bar.ForceCastGroup = default;
                manager.SetComponentData(boss, bar);
            }
        }
        // Runs even if the boss is gone, so the override is always cleared from this object.
        RestoreSnipe(manager);
    }

    private void RestoreSnipe(EntityManager manager)
    {
        if (manager.Exists(scriptedCast))
        {
            // Cast time and spawn entries are written back only if the ability still exists and
            // has those parts.
            if (originalCastTime is AbilityCastTimeData time && manager.HasComponent<AbilityCastTimeData>(scriptedCast))
                manager.SetComponentData(scriptedCast, time);
            if (manager.HasBuffer<AbilitySpawnPrefabOnCast>(scriptedCast))
            {
                var spawns = manager.GetBuffer<AbilitySpawnPrefabOnCast>(scriptedCast);
                spawns.Clear();
                foreach (var spawn in originalCastSpawns) spawns.Add(spawn);
            }
        }
        // The saved state is dropped whether or not the ability still exists.
        scriptedCast = Entity.Null;
        originalCastTime = null;
        originalCastSpawns.Clear();
    }

    private void HoldBoss(EntityManager manager, Entity boss, float3 aim)
    {
        // Used by snipes only: the perch comes from the current shot.
        var perch = MiraPerch(shot);
        HoldBossAt(manager, boss, perch, aim);
        if (manager.TryGetComponentData(boss, out EntityAimData aimData))
        {
            // Aim and projectile aim point 0.95 above the target's feet.
            aimData.AimPosition = aimData.ProjectileAimPosition =
                aim + new float3(0f, AimHeight, 0f);
            // The aim plane is taken at the perch height.
            aimData.AimPositionPlane = new float3(aim.x, perch.y, aim.z);
            manager.SetComponentData(boss, aimData);
        }
        // The aggro target is rewritten only when it points elsewhere.
        if (manager.TryGetComponentData(boss, out AggroConsumer consumer) &&
            consumer.AggroTarget.GetEntityOnServer() != target)
        {
            consumer.AggroTarget = new NetworkedEntity(false, target);
            manager.SetComponentData(boss, consumer);
        }
    }

    /// <summary>
    /// Pins the boss: moves it back only when more than about 0.03 units off, turns it toward the
    /// aim, zeroes all four move speeds and sets the lock bits, each written only when it differs.
    /// </summary>
    private static void HoldBossAt(EntityManager manager, Entity boss,
        float3 perch, float3 aim)
    {
        if (manager.TryGetComponentData(boss, out Translation translation) &&
            math.distancesq(translation.Value, perch) > 0.001f) Place(manager, boss, perch);
        PaladinBeam.Face(manager, boss, AimRotation(perch, aim));
        if (manager.TryGetComponentData(boss, out AiMoveSpeeds speeds) &&
            speeds.Run.Value + speeds.Walk.Value + speeds.Circle.Value + speeds.Return.Value != 0f)
        {
            speeds.Run = speeds.Walk = speeds.Circle = speeds.Return = new ModifiableFloat(0);
            manager.SetComponentData(boss, speeds);
        }
        if (manager.TryGetComponentData(boss, out BuffableFlagState flags) &&
            (flags.Value._Value & BossLocks) != BossLocks)
        {
            flags.Value._Value |= BossLocks;
            manager.SetComponentData(boss, flags);
        }
    }

    // Yaw only: face the target in the horizontal plane.
    private static quaternion AimRotation(float3 from, float3 to)
    {
        // Height differences are flattened so the boss never pitches up or down.
        return quaternion.LookRotationSafe(new float3(to.x - from.x, 0f, to.z - from.z),
            new float3(0f, 1f, 0f));
    }

    /// <summary>
    /// Full stop for the fight: removes planted mines as well as whatever mechanic is running.
    /// </summary>
    internal void Cancel(World world, Entity boss)
    {
        ClearMinefield(world.EntityManager);
        EndMechanic(world, boss);
    }

    internal void ResetAttempt(World world, Entity boss)
    {
        // Clearing the wipe flag first stops the next Update from healing the boss a second time.
        resetAfterWipe = false;
        Cancel(world, boss);
        ResetMira();
    }

    /// <summary>
    /// Destroys every mechanic's entities and flags, then restores the boss if a mechanic had saved
    /// it.
    /// </summary>
    private void EndMechanic(World world, Entity boss)
    {
        var manager = world.EntityManager;
        // Cleanup runs whether or not a mechanic was active, so it is safe to call repeatedly.
        EndSnipe(world, boss);
        ClearShot(manager);
        ClearCrossfire(manager);
        ClearMines(manager);
        target = Entity.Null;
        // The restore runs at most once per saved state, because originalSpeeds is cleared right
        // after.
        if (originalSpeeds is not AiMoveSpeeds speeds)
            return;
        originalSpeeds = null;
        if (!manager.Exists(boss)) return;
        if (manager.HasComponent<AiMoveSpeeds>(boss)) manager.SetComponentData(boss, speeds);
        if (manager.TryGetComponentData(boss, out BuffableFlagState flags))
        {
            // Lock bits are rebuilt as the saved own bits plus those that buffs currently hold.
            flags.Value._Value = (flags.Value._Value & ~BossLocks) | originalFlags |
                AngelWave.ReadBuffLocks(manager, boss, BossLocks);
            manager.SetComponentData(boss, flags);
        }
        // Only a living boss is moved home.
        if (manager.TryGetComponentData(boss, out Health health) &&
            !health.IsDead && health.Value > 0f)
            // Return the living boss to its home position.
            Place(manager, boss, _home);
    }

    /// <summary>
    /// Removes the decoy and aim marker and forgets both handles.
    /// </summary>
    private void ClearShot(EntityManager manager)
    {
        TristanSignal.Destroy(manager, dummy);
        TristanSignal.Destroy(manager, trace);
        dummy = trace = Entity.Null;
    }

    private void ReadPlayers(EntityManager manager)
    {
        // The roster is rebuilt from scratch each time, leaving players who left or died out.
        players.Clear();
        // Queries player characters that have health and a position; the query is disposed in the
        // finally block.
        var query = manager.CreateEntityQuery(
            ComponentType.ReadOnly<PlayerCharacter>(),
            ComponentType.ReadOnly<Health>(),
            ComponentType.ReadOnly<Translation>());
        try
        {
            using var entities = query.ToEntityArray(Allocator.Temp);
            foreach (var entity in entities)
            {
                var health = manager.GetComponentData<Health>(entity);
                var position = manager.GetComponentData<Translation>(entity).Value;
                // Dead players, entities without a readable user and anyone outside the room are
                // left out.
                if (health.IsDead || health.Value <= 0f ||
                    !TristanEncounter.TryReadPlayerUser(manager, entity, out var user) ||
                    !InRoom(position)) continue;
                players.Add((entity, user, position));
            }
        }
        finally { query.Dispose(); }
    }
}
