/*
 * Runs a boss phase that, once the boss drops to 55% health, places up to six sword warnings on
 * open floor every eight seconds and then damages players standing on a ready warning. Update
 * drives it each tick: it unlocks the phase, marks warnings ready, applies the impact after the
 * delay and starts a new wave when the interval has passed. SelectSites fills the shared
 * candidates list that Update draws sites from. ClearWave destroys the spawned warnings, and Reset
 * also locks the phase again.
 */
using BepInEx.Logging;
using ProjectM;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace WolfDashMechanic;

internal sealed class AngelSwordRain(ManualLogSource log)
{
    private const float ImpactDelay = 1.5f;
    private const float ImpactRadius = 1.35f;
    private const float NativeWarningRadius = 1.5f;
    private const float ProtectedCenterRadius = 5f;
    private const float MinimumSpacing = 3.5f;
    private const float DamageFraction = 0.08f;
    private const int MaximumSwords = 6;
    private const double Interval = 8;

    /// <summary>
    /// Each entry pairs a warning's position with its spawned entity. Ready turns true once
    /// AngelWave reports the warning is ready, and only ready swords deal damage.
    /// </summary>
    private readonly List<(float3 Position, Entity Event, bool Ready)> swords = new(MaximumSwords);
    private readonly List<float3> candidates = [];
    private bool unlocked;
    private double nextWaveAt;
    /// <summary>
    /// Zero means no impact is pending for the current wave.
    /// </summary>
    private double impactAt;

    internal void Update(World world, Entity boss, Health health, List<(Entity Entity, float3 Position)> players,
        double now, Func<float3[][]> plan, Func<float3, bool> inRoom)
    {
        // The MaxHealth check skips bosses with no maximum. For example, a maximum of 1000 unlocks
        // the phase at 550 or below, and it stays unlocked until Reset.
        if (!unlocked && health.MaxHealth.Value > 0f && health.Value <= health.MaxHealth.Value * 0.55f) unlocked = true;
        if (!unlocked) return;

        var manager = world.EntityManager;
        // With no players, the live wave is removed but nextWaveAt is kept, so a new wave can
        // start as soon as players return.
        if (players.Count == 0)
        {
            ClearWave(manager);
            return;
        }

        if (impactAt != 0)
        {
            for (var index = 0; index < swords.Count; index++)
            {
                var sword = swords[index];
                if (!sword.Ready && AngelWave.IsWarningReady(manager, sword.Event, sword.Position, ImpactDelay))
                    swords[index] = (sword.Position, sword.Event, true);
            }

            if (now >= impactAt)
            {
                // Clearing impactAt before applying the impact makes it happen once per wave.
                impactAt = 0;
                ApplyImpact(manager, boss, players);
            }
        }

        if (now < nextWaveAt) return;

        // This is set before the lookups, so a failed lookup or an empty site list waits the full
        // interval instead of retrying every tick.
        nextWaveAt = now + Interval;
        ClearWave(manager);
        var lookup = PrefabCollectionSystem.GetPrefabLookupMap(world);
        if (!lookup.GuidToEntityMap.TryGetValue(new PrefabGUID(AngelWave.SpearPrefab),
                out var source) ||
            !manager.HasComponent<TargetAoE>(source) ||
            !manager.HasBuffer<TargetAOESequence>(source) ||
            !SelectSites(world, plan(), inRoom)) return;

        // Each pick is random, and candidates within 3.5 units in XZ (12.25 squared) are then
        // removed. The loop stops at six swords or when no candidates are left.
        while (swords.Count < MaximumSwords && candidates.Count > 0)
        {
            var index = System.Random.Shared.Next(candidates.Count);
            var point = candidates[index];
            candidates.RemoveAt(index);
            var instance = manager.Instantiate(source);
            swords.Add((point, instance, false));
            AngelWave.PrepareWarning(manager, instance, point, quaternion.identity, ImpactDelay);
            candidates.RemoveAll(candidate => math.distancesq(candidate.xz, point.xz) < MinimumSpacing * MinimumSpacing);
        }

        if (swords.Count == 0) return;
        impactAt = now + ImpactDelay;
        log.LogInfo($"ANJO_CHUVA_ESPADAS chefe={boss} espadas={swords.Count}");
    }

    private bool SelectSites(World world, float3[][]? rows, Func<float3, bool> inRoom)
    {
        candidates.Clear();
        if (!AngelWave.TryFindCenter(world, rows, out var center) ||
            !AngelWave.TryGetRoomTiles(world, out var tiles)) return false;
        // The bounding box of all plan points gives a middle that is kept clear alongside the
        // center that was found.
        var minimum = new float2(float.PositiveInfinity);
        var maximum = new float2(float.NegativeInfinity);
        foreach (var group in rows!)
        foreach (var point in group)
        {
            minimum = math.min(minimum, point.xz);
            maximum = math.max(maximum, point.xz);
        }

        var middle = (minimum + maximum) * .5f;
        var polygon = TileCollisionHelper.CreateLinePolygon();
        try
        {
            var collision = TileCollisionHelper.CreateMapData(polygon, tiles);
            foreach (var group in rows!)
            foreach (var point in group)
            {
                // Points within 6.5 units (42.25 squared) of either the box middle or the found
                // center are skipped.
                if (math.distancesq(point.xz, middle) < (ProtectedCenterRadius + NativeWarningRadius) * (ProtectedCenterRadius + NativeWarningRadius) ||
                    math.distancesq(point.xz, center.xz) < (ProtectedCenterRadius + NativeWarningRadius) * (ProtectedCenterRadius + NativeWarningRadius)) continue;
                // All four points 1.5 units away along x and z must be inside the room.
                if (!inRoom(point + new float3(1.5f, 0, 0)) || !inRoom(point - new float3(1.5f, 0, 0)) ||
                    !inRoom(point + new float3(0, 0, 1.5f)) || !inRoom(point - new float3(0, 0, 1.5f))) continue;
                // A point is kept only if a warning-radius circle at its height level hits no
                // movement collision.
                if (!TileMapCollisionMath.CheckStaticCircle(ref collision, point.xz, TileLayerUtility.GetHeightLevel(point.y), NativeWarningRadius,
                        MapCollisionFlags.Movement)) candidates.Add(point);
            }
        }
        finally
        {
            // The polygon is disposed even if building the collision map throws.
            polygon.Dispose();
        }
        return candidates.Count != 0;
    }

    private void ApplyImpact(EntityManager manager, Entity boss, List<(Entity Entity, float3 Position)> players)
    {
        foreach (var player in players)
        foreach (var sword in swords)
        {
            // Players who are dead, more than one unit above or below the sword, or outside 1.35
            // units in XZ are skipped.
            if (!sword.Ready ||
                math.abs(player.Position.y - sword.Position.y) > 1 ||
                math.distancesq(player.Position.xz, sword.Position.xz) > ImpactRadius * ImpactRadius ||
                !manager.TryGetComponentData<Health>(player.Entity, out var health) ||
                health.IsDead || health.Value <= 0) continue;
            var flags = StatChangeEvent.CreateDefaultStatChangeFlags() |
                        (int)(StatChangeFlag.CanKill | StatChangeFlag.DontSendMessages |
                        StatChangeFlag.DontForceAiAggro);
            // Damage is 8% of the player's maximum health, so a maximum of 800 loses 64.
            StatChangeEvent.CreateStatChangeEvent(manager, (StatType)StatChangeEvent.DefaultStatType, player.Entity,
                -DamageFraction * health.MaxHealth.Value, flags, StatChangeReason.Max, boss);
            // The break limits each player to one hit per wave, even when standing in overlapping
            // warnings.
            break;
        }
    }

    internal void ClearWave(EntityManager manager)
    {
        foreach (var sword in swords) TristanSignal.Destroy(manager, sword.Event);
        swords.Clear();
        impactAt = 0;
    }

    internal void Reset(EntityManager manager)
    {
        ClearWave(manager);
        unlocked = false;
        // With nextWaveAt at zero, the first wave after the phase unlocks again starts at once.
        nextWaveAt = 0;
    }
}
