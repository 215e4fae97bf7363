/*
 * Turns networked dome marker entities into local line-drawn domes on the client. Update runs
 * about 60 times per second at most for an accepted world. Each pass it calls Scan to find new
 * markers, then grows, flickers and finally destroys each live visual. Scan and Update share the
 * active map, the seen set and two queries that belong to the world whose SequenceNumber is
 * stored. A different world makes Scan call Clear and rebuild them, and Clear and WorldClosing
 * drop all visuals, the material and the queries.
 */
using ProjectM;
using ProjectM.Sequencer;
using Stunlock.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace WolfDashMechanic;

// Cliente decodifica o SpawnSequence networked e desenha o domo localmente; nao cria prefab nem gameplay.
internal sealed class DomePresentation
{
    private const WorldFlags ClientWorldFlags = (WorldFlags)513;

    private readonly ManualLogSource log;
    private readonly Dictionary<Entity, Visual> active;
    private readonly HashSet<Entity> seen;
    private readonly List<Entity> expired;
    private Material? material;
    private long nextFrame;
    private ulong? worldSequence;
    private bool errorLogged;
    private World? queryWorld;
    private EntityQuery clock;
    private EntityQuery markers;

    public DomePresentation(ManualLogSource log)
    {
        this.log = log;
        active = [];
        seen = [];
        expired = [];
    }

    internal void Update(ComponentSystemGroup system)
    {
        var current = Stopwatch.GetTimestamp();
        // nextFrame is advanced only after a world is accepted below, so a rejected world never
        // uses up the next slot.
        if (current < nextFrame) return;
        var world = system.World;
        if (world is null || !world.IsCreated) return;
        // The call goes on for the already tracked world, for a world named Client, or for one
        // whose flags contain every bit of ClientWorldFlags.
        if (worldSequence != world.SequenceNumber && world.Name != "Client" &&
            (world.Flags & ClientWorldFlags) != ClientWorldFlags) return;
        // Stopwatch.Frequency / 60 ticks is about 16.7 ms.
        nextFrame =
            current + Stopwatch.Frequency / 60;
        Scan(world);
        try
        {
            // Scan may have failed before storing this world's sequence; the queries are then not
            // valid for it, so nothing is animated.
            if (worldSequence != world.SequenceNumber) return;
            var manager = world.EntityManager;
            var now = DomeProtocol.ReadClock(world, clock);
            foreach (var (entity, visual) in active)
            {
                var age = now - visual.Started;
                var settings = visual.Settings;
                if (age >= settings.Expansion + settings.Hold)
                {
                    UnityEngine.Object.Destroy(visual.Root);
                    // Removal waits until after the loop because the dictionary cannot change
                    // while it is being enumerated.
                    expired.Add(entity);
                    continue;
                }
                // Growth is linear over Expansion seconds: with Expansion 0.6, age 0.3 and Radius
                // 35, fraction is 0.5 and the root scale is 17.5. A negative age clamps to 0,
                // which leaves the dome at zero size.
                var fraction = (float)Math.Clamp(age / settings.Expansion, 0d, 1d);
                visual.Root.transform.localScale = Vector3.one * (settings.Radius * fraction);
                // Every fourth arc is dark and the dark slot moves every 1/24 s. The +32 keeps the
                // sum positive for ages down to -0.5 s, where age × 24 is -12.
                for (var index = 0; index < visual.Arcs.Length; index++)
                    visual.Arcs[index].enabled = fraction > 0f && ((index + (int)(age * 24d) + 32) % 4 != 0);
            }
            foreach (var entity in expired) active.Remove(entity);
            expired.Clear();
            // A seen entry is dropped only once its entity no longer exists, so a live marker is
            // never rebuilt.
            seen.RemoveWhere(entity => !manager.Exists(entity));
        }
        catch (Exception exception)
        {
            // Otherwise stale entries would be removed from active on the next successful pass.
            expired.Clear();
            ReportError(exception);
        }
    }

    internal void Scan(World world)
    {
        if (world is null || !world.IsCreated) return;
        try
        {
            var manager = world.EntityManager;
            if (worldSequence != world.SequenceNumber)
            {
                // Visuals and queries from the previous world are released before new queries are
                // built for this one.
                Clear();
                clock = manager.CreateEntityQuery(new[] { ComponentType.ReadOnly<ServerTime>() });
                try
                {
                    markers = manager.CreateEntityQuery(new[]
                    {
                        new EntityQueryDesc
                        {
                            // Disabled entities and entities that still carry the spawn tag are
                            // matched too.
                            Options = EntityQueryOptions.IncludeDisabled | EntityQueryOptions.IncludeSpawnTag,
                            All = new[]
                            {
                                ComponentType.ReadOnly<SpawnSequenceForEntity>(),
                                ComponentType.ReadOnly<PrefabGUID>(),
                                ComponentType.ReadOnly<Translation>(),
                                ComponentType.ReadOnly<Rotation>(),
                                ComponentType.ReadOnly<LifeTime>()
                            }
                        }
                    });
                }
                catch
                {
                    // If the second query fails, the first is disposed and worldSequence stays
                    // null, so the next call tries again.
                    clock.Dispose();
                    throw;
                }
                queryWorld = world;
                worldSequence = world.SequenceNumber;
            }
            using var entities = markers.ToEntityArray(Allocator.Temp);
            for (var index = 0; index < entities.Length; index++)
            {
                var entity = entities[index];
                // Entities enter seen only after passing every filter below, so rejected ones are
                // checked again on each scan, while accepted or out-of-window ones are handled
                // once.
                if (seen.Contains(entity)) continue;
                if (manager.GetComponentData<PrefabGUID>(entity).GuidHash != DomeProtocol.NetworkedSequencePrefab)
                    continue;
                var sequence = manager.GetComponentData<SpawnSequenceForEntity>(entity);
                if (sequence.SequenceGuid.GuidHash != DomeProtocol.ElectricDomeSequence || sequence.Scale != 0f)
                    continue;
                var rotation = manager.GetComponentData<Rotation>(entity).Value;
                if (!DomeProtocol.TryDecode(manager.GetComponentData<LifeTime>(entity).Duration,
                    rotation, out var settings)) continue;
                var center = manager.GetComponentData<Translation>(entity).Value;
                if (!math.all(math.isfinite(center))) continue;
                seen.Add(entity);
                var now = DomeProtocol.ReadClock(world, clock);
                var elapsed = DomeProtocol.Elapsed(now, rotation);
                // A phase past Expansion + Hold means the dome has already ended. A phase below
                // -0.5 s means the marker claims a start more than half a second ahead of the
                // local clock. In either case it is logged once and not drawn.
                if (elapsed >= settings.Expansion + settings.Hold || elapsed < -0.5)
                    log.LogWarning($"DOMO_CLIENTE_MARCADOR_FORA_DA_JANELA recebido={entity} agora={now:F3} fase={elapsed:F3} duração={settings.Expansion + settings.Hold:F3}");
                else
                {
                    // Started is back-dated by the phase so that Update's age carries on from it:
                    // now 100 and elapsed 0.2 give Started 99.8.
                    active.Add(entity, Create(center, settings, now - elapsed));
                    log.LogInfo($"DOMO_CLIENTE recebido={entity} raio={settings.Radius} fase_inicial={elapsed:F3}");
                }
            }
        }
        catch (Exception exception) { ReportError(exception); }
    }

    private void ReportError(Exception error)
    {
        // Only the first failure is logged, because nothing in this class resets errorLogged.
        if (errorLogged) return;
        errorLogged = true;
        log.LogError($"Falha ao desenhar o domo no cliente: {error}");
    }

    private Visual Create(float3 center, DomeSettings settings, double started)
    {
        // One material is shared by every line and created on first use; Clear destroys it.
        if (material is null)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
                throw new InvalidOperationException("Shader de linhas sem iluminação indisponível.");
            material = new Material(shader);
            material.color = new Color(0.15f, 0.80f, 1.00f, 0.85f);
        }
        var root = new GameObject("WolfDashElectricDome");
        try
        {
            root.transform.position = new Vector3(center.x, center.y + 0.035f, center.z);
            root.transform.localScale = Vector3.zero;
            // Four rings sit at elevations of 0, 15, 30 and 45 degrees, and the ground ring is
            // drawn wider. The 65 points put the last one at 2π, so each ring closes.
            for (var ring = 0; ring < 4; ring++)
            {
                var elevation = ring * MathF.PI / 12f;
                var line = CreateLine(root, 65, ring == 0 ? 0.19f : 0.09f);
                for (var step = 0; step <= 64; step++)
                    line.SetPosition(step, Surface(elevation, step * (MathF.Tau / 64f)));
            }
            // Fourteen arcs rise from the rim to the top, since 20 steps of π/40 reach π/2. The
            // azimuth jitter is at most 0.065 rad and is zero at both ends, because sin(2 ×
            // elevation) vanishes there.
            var arcs = new LineRenderer[14];
            for (var arc = 0; arc < arcs.Length; arc++)
            {
                var azimuth = arc * (MathF.Tau / arcs.Length);
                var line = arcs[arc] = CreateLine(root, 21, 0.14f);
                for (var step = 0; step <= 20; step++)
                {
                    var elevation = step * MathF.PI / 40f;
                    var offset = MathF.Sin(step * 10.7f + arc * 17.5f) * MathF.Sin(elevation * 2f) * 0.065f;
                    line.SetPosition(step, Surface(elevation, azimuth + offset));
                }
            }
            return new Visual(root, settings, started, arcs);
        }
        catch
        {
            UnityEngine.Object.Destroy(root);
            throw;
        }
    }

    private LineRenderer CreateLine(GameObject root, int points, float width)
    {
        var child = new GameObject("ElectricArc");
        child.transform.SetParent(root.transform, false);
        var line = child.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        // Points are in local space on a unit sphere, so the root's scale alone sets the dome
        // radius.
        line.useWorldSpace = false;
        line.positionCount = points;
        line.startWidth = width;
        line.endWidth = width;
        line.startColor = new Color(0.20f, 0.80f, 1.00f, 0.85f);
        line.endColor = new Color(0.35f, 0.90f, 1.00f, 0.85f);
        return line;
    }

    private static Vector3 Surface(float elevation, float angle) => new(
        MathF.Cos(elevation) * MathF.Cos(angle),
        MathF.Sin(elevation),
        MathF.Cos(elevation) * MathF.Sin(angle));

    internal void Clear()
    {
        foreach (var visual in active.Values) UnityEngine.Object.Destroy(visual.Root);
        active.Clear();
        seen.Clear();
        expired.Clear();
        if (material is not null) UnityEngine.Object.Destroy(material);
        material = null;
        // Queries are disposed only while their world still exists.
        if (queryWorld is not null && queryWorld.IsCreated)
        {
            clock.Dispose();
            markers.Dispose();
        }
        queryWorld = null;
        worldSequence = null;
    }

    internal void WorldClosing(World world)
    {
        if (worldSequence == world.SequenceNumber) Clear();
    }

    private sealed record Visual(
        GameObject Root,
        DomeSettings Settings,
        double Started,
        LineRenderer[] Arcs);
}

internal readonly record struct DomeSettings(float Radius, float Expansion, float Hold)
{
    /// <summary>
    /// Clamps and quantizes to the ranges TryDecode accepts: radius 1–50 in 0.25 steps, and
    /// expansion 0.1–2 and hold 0–1 in 0.05 steps. Non-finite input falls back to 35, 0.6 and 0.3,
    /// and a radius of 12.3 becomes 12.25.
    /// </summary>
    internal static DomeSettings Normalize(float radius, float expansion, float hold) =>
        new(MathF.Round(Math.Clamp(float.IsFinite(radius) ? radius : 35f, 1f, 50f) * 4f) / 4f,
            MathF.Round(Math.Clamp(float.IsFinite(expansion) ? expansion : 0.60f, 0.1f, 2f) * 20f) / 20f,
            MathF.Round(Math.Clamp(float.IsFinite(hold) ? hold : 0.30f, 0f, 1f) * 20f) / 20f);
}
