/*
 * Tracks each registered boss as an Attempt holding ordered threshold percentages and the index of
 * the next one. BeforeDamage scans pending health StatChangeEvents and projects each boss's health
 * across the events in the same pass. It trims or destroys the event that would cross the next
 * threshold, marks that boss as crossing, and destroys its later events. AfterDamage then consumes
 * the threshold for each crossing boss whose health reached the boundary, and starts the
 * protection window. The crossing set links the two calls, so they must run in that order, around
 * damage application.
 */
using BepInEx.Logging;
using ProjectM;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace WolfDashMechanic;

// Stops incoming damage at the next phase threshold of a registered boss; once the boss is at or
// below that threshold it ignores health damage for two seconds.
internal sealed class DungeonPhaseProtection
{
    /// <summary>
    /// Percentages of maximum health in descending order; each one is consumed once, in sequence.
    /// </summary>
    private static readonly int[] Wolf = { 50 };
    private static readonly int[] Meredith = { 75, 40 };
    private static readonly int[] Cristina = { 90, 55, 40, 20 };
    private static readonly int[] Angel = { 95, 80, 65, 40, 35, 30, 25, 20, 15, 10, 5 };
    private static readonly int[] TristanAndJade = { 90, 50, 30 };
    private static readonly int[] Belmont = { 90, 70, 50, 30 };
    private readonly Dictionary<Entity, Attempt> bosses = new();
    private readonly HashSet<Entity> crossing = new();
    private readonly HashSet<Entity> seen = new();
    private ManualLogSource log;

    public DungeonPhaseProtection(ManualLogSource log) => this.log = log;

    internal void Register(Entity boss, string group, int prefab)
    {
        int[] thresholds = prefab switch
        {
            JadeEncounter.BossPrefab or TristanEncounter.BossPrefab => TristanAndJade,
            DashCatalog.Wolf => Wolf,
            CristinaEncounter.BossPrefab => Cristina,
            AngelWave.BossPrefab => Angel,
            MeredithBeam.BossPrefab => Meredith,
            BelmontEncounter.BossPrefab => Belmont,
            _ => null
        };
        // TryAdd keeps the existing attempt when the boss is already registered; prefabs not
        // listed are never tracked.
        if (thresholds != null) bosses.TryAdd(boss, new Attempt(group, thresholds));
    }

    internal void Reset(Entity boss)
    {
        if (!bosses.TryGetValue(boss, out Attempt attempt)) return;
        attempt.Next = 0;
        attempt.ProtectedUntil = 0;
        crossing.Remove(boss);
    }

    internal void Remove(Entity boss) => bosses.Remove(boss);

    internal void Clear()
    {
        bosses.Clear();
        crossing.Clear();
        seen.Clear();
    }

    internal void BeforeDamage(EntityManager manager, long now)
    {
        if (bosses.Count == 0) return;
        seen.Clear();
        crossing.Clear();
        EntityQuery query = manager.CreateEntityQuery(ComponentType.ReadOnly<StatChangeEvent>());
        var events = query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (Entity entity in events)
            {
                StatChangeEvent statChange = manager.GetComponentData<StatChangeEvent>(entity);
                // Only negative health changes aimed at registered bosses are considered.
                if (statChange.StatType != StatType.Health || statChange.Change >= 0 ||
                    !bosses.TryGetValue(statChange.Entity, out Attempt attempt)) continue;
                // Events arriving during protection, or after this boss crossed earlier in the
                // same pass, are dropped.
                if (attempt.ProtectedUntil > now || crossing.Contains(statChange.Entity))
                {
                    manager.DestroyEntity(entity);
                    continue;
                }
                // Once every threshold is used, damage passes unchanged.
                if (attempt.Next >= attempt.Thresholds.Length) continue;
                // Only the boss's first event in a pass reads live health; later events continue
                // from the projection.
                if (seen.Add(statChange.Entity))
                {
                    attempt.ReachedBoundary = false;
                    if (!manager.TryGetComponentData(statChange.Entity, out Health health) || health.IsDead ||
                        health.MaxHealth.Value <= 0 || health.Value <= 0) continue;
                    attempt.ProjectedHealth = health.Value;
                    // With a maximum of 10000 and a threshold of 75, the boundary is 7500.
                    attempt.Boundary = health.MaxHealth.Value * (attempt.Thresholds[attempt.Next] / 100f);
                    attempt.ReachedBoundary = true;
                }
                if (!attempt.ReachedBoundary) continue;
                float headroom = attempt.ProjectedHealth - attempt.Boundary;
                // With a projected 7700 and a boundary of 7500, the headroom is 200: a 150 hit
                // passes and the projection becomes 7550.
                if (-statChange.Change < headroom)
                {
                    attempt.ProjectedHealth += statChange.Change;
                    continue;
                }
                crossing.Add(statChange.Entity);
                // A boss already at or below the boundary loses this event entirely.
                if (headroom <= 0) manager.DestroyEntity(entity);
                else
                {
                    // BitDecrement gives the largest float below the boundary, so health lands
                    // just under it: from 7700, the change is about -200.0005.
                    statChange.Change = MathF.BitDecrement(attempt.Boundary) - attempt.ProjectedHealth;
                    statChange.OriginalChange = statChange.Change;
                    statChange.StatChangeFlags |= 262656;
                    manager.SetComponentData(entity, statChange);
                }
            }
        }
        finally { events.Dispose(); query.Dispose(); }
    }

    internal void AfterDamage(EntityManager manager, long now)
    {
        foreach (Entity boss in crossing)
        {
            if (!bosses.TryGetValue(boss, out Attempt attempt) ||
                !manager.TryGetComponentData(boss, out Health health) ||
                health.IsDead || health.Value > attempt.Boundary) continue;
            int threshold = attempt.Thresholds[attempt.Next++];
            // now must be a Stopwatch timestamp for the two-second window to hold.
            attempt.ProtectedUntil = now + 2 * Stopwatch.Frequency;
            log.LogInfo($"DG_IMUNIDADE_FASE chefe={boss} grupo={attempt.Group} marco={threshold}% duração=2s");
        }
        crossing.Clear();
    }

    /// <summary>
    /// A class, so the changes made through TryGetValue persist in the dictionary.
    /// </summary>
    private sealed class Attempt
    {
        internal readonly string Group;
        internal readonly int[] Thresholds;
        internal int Next;
        internal long ProtectedUntil;
        /// <summary>
        /// Health expected after the events accepted so far in the current pass.
        /// </summary>
        internal float ProjectedHealth;
        internal float Boundary;
        internal bool ReachedBoundary;

        public Attempt(string group, int[] thresholds)
        {
            Group = group;
            Thresholds = thresholds;
        }
    }
}
