/*
 * Draws client-side warnings for encounter markers found in a client ECS world, at most about 30
 * passes per second: floor rings and lanes, aim traces, mine throws and blasts, a shot sound and
 * cast sequences. Update picks an acceptable world and rebuilds the marker query whenever the
 * world instance changes. Draw then reads each marker's LifeTime duration and matches it against
 * constants from DomeProtocol, TristanSignal, BelmontEncounter, CristinaEncounter and
 * JadeEncounter to choose a drawer. Visuals are kept in dictionaries keyed by marker entity. Any
 * visual whose marker was not seen in the current pass is destroyed or stopped. Clear tears
 * everything down and runs on a world change or through WorldClosing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using FMOD.Studio;
using ProjectM;
using ProjectM.Audio;
using ProjectM.Hybrid;
using ProjectM.Sequencer;
using Stunlock.Core;
using Stunlock.Fmod;
using Stunlock.Sequencer;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace WolfDashMechanic
{
    internal sealed class JadePresentation
    {
        /// <summary>
        /// A world whose name does not begin with "Client" is still accepted when every bit of this
        /// mask is set in its Flags.
        /// </summary>
        private const WorldFlags ClientWorldFlags = (WorldFlags)513;
        private const AnimationScaleModeEnum SnipeScaleMode = (AnimationScaleModeEnum)1;
        private const string SnipeClip = "Bandit_SnipeShot_Antip";
        /// <summary>
        /// Angle between neighbouring points of the 64-point rings; 64 steps give about 6.283
        /// radians, one full turn.
        /// </summary>
        private const float RingStep = 0.09817477f;

        private static readonly FMOD.GUID ShotSound = FMOD.GUID.Parse("166f8ec8-4673-4133-9457-c92eee5cc243");
        /// <summary>
        /// Found by reflection so a non-public field can also be set; when the lookup finds nothing
        /// this is null and the clip is queued by hash alone.
        /// </summary>
        private static readonly FieldInfo AnimationName = typeof(AnimatorPlayAnimationBuffer).GetField("Animation",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private ManualLogSource log;
        /// <summary>
        /// Aim traces per marker; each record also carries its creation timestamp and whether the
        /// aim clip has already been handled.
        /// </summary>
        private readonly Dictionary<Entity, TraceVisual> traces = new();
        /// <summary>
        /// The timestamp is the first pass that saw the mine marker; DrawMine animates from it.
        /// </summary>
        private readonly Dictionary<Entity, (LineRenderer Line, long Started)> mines = new();
        /// <summary>
        /// Shared by the Tristan, Belmont and Cristina drawers, so a marker entity owns at most one
        /// floor warning line.
        /// </summary>
        private readonly Dictionary<Entity, LineRenderer> floorWarnings = new();
        /// <summary>
        /// Maps a marker to the sequence entity to stop later; DrawCristinaPose also stores entries
        /// here, sometimes Entity.Null, to mark that it has already tried.
        /// </summary>
        private readonly Dictionary<Entity, Entity> belmontFires = new();
        /// <summary>
        /// Rebuilt on every Draw pass; anything tracked but absent from it is torn down at the end
        /// of that pass.
        /// </summary>
        private readonly HashSet<Entity> seen = new();
        /// <summary>
        /// Holds markers whose sound already played, so each live marker plays it once.
        /// </summary>
        private readonly HashSet<Entity> heardShots = new();
        /// <summary>
        /// Scratch list, because a dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private readonly List<Entity> expired = new();
        private EntityQuery markers;
        private World world;
        private Material material;
        /// <summary>
        /// Stopwatch tick before which Update does nothing.
        /// </summary>
        private long nextFrame;
        /// <summary>
        /// Limits the error warning to one per Clear cycle.
        /// </summary>
        private bool reported;

        public JadePresentation(ManualLogSource log)
        {
            this.log = log;
        }

        internal void Update(World candidate)
        {
            long now = Stopwatch.GetTimestamp();
            // The throttle check comes first. nextFrame only moves forward once a candidate world
            // has been accepted.
            if (now < nextFrame || candidate == null || !candidate.IsCreated ||
                !candidate.Name.StartsWith("Client", StringComparison.Ordinal) && (candidate.Flags & ClientWorldFlags) != ClientWorldFlags)
                return;
            // Example: with a Frequency of 10,000,000 ticks per second, the next pass is allowed
            // 333,333 ticks later.
            nextFrame = now + Stopwatch.Frequency / 30L;
            try
            {
                // Comparing SequenceNumber detects a newly created world even when the old one was
                // never reported as closing.
                if (world == null || world.SequenceNumber != candidate.SequenceNumber)
                {
                    // Clear disposes the previous query and nulls world, so it must run before
                    // markers and world are reassigned.
                    Clear();
                    markers = candidate.EntityManager.CreateEntityQuery(new[]
                    {
                        new EntityQueryDesc
                        {
                            // Markers still carrying the disabled or spawn tag are included so
                            // they are drawn as soon as they exist.
                            Options = EntityQueryOptions.IncludeDisabledEntities | EntityQueryOptions.IncludeSpawnTag,
                            All = new[]
                            {
                                ComponentType.ReadOnly<SpawnSequenceForEntity>(),
                                ComponentType.ReadOnly<PrefabGUID>(),
                                ComponentType.ReadOnly<Translation>(),
                                ComponentType.ReadOnly<LifeTime>()
                            }
                        }
                    });
                    world = candidate;
                }
                Draw(candidate.EntityManager, now);
            }
            catch (Exception error)
            {
                // Any failure in query creation or drawing is swallowed. Later passes still run,
                // but only the first error is logged until Clear resets the flag.
                if (!reported)
                    log.LogWarning($"JADE_MIRA_VISUAL_ERRO {error.Message}");
                reported = true;
            }
        }

        /// <summary>
        /// Each marker goes to the first branch whose duration test matches, so the order of the
        /// branches decides ties between constants closer together than 0.015.
        /// </summary>
        private void Draw(EntityManager manager, long now)
        {
            seen.Clear();
            NativeArray<Entity> entities = markers.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (Entity entity in entities)
                {
                    // Only markers spawned from the networked sequence prefab are considered.
                    if (manager.GetComponentData<PrefabGUID>(entity).GuidHash != DomeProtocol.NetworkedSequencePrefab)
                        continue;
                    DestroyState destroy = default;
                    // Markers already being destroyed are not added to seen, so their visuals are
                    // removed in this same pass.
                    if (manager.TryGetComponentData(entity, ref destroy) && destroy.Value != DestroyStateEnum.NotDestroyed)
                        continue;

                    SpawnSequenceForEntity marker = manager.GetComponentData<SpawnSequenceForEntity>(entity);
                    float duration = manager.GetComponentData<LifeTime>(entity).Duration;
                    // Belmont ground fire is tested before the Scale and LeapSequence filter, so
                    // it needs neither. The marker stays alive in seen even when its sequence
                    // instance no longer exists.
                    if (marker.SequenceGuid.GuidHash == BelmontEncounter.GroundFireSequence && IsDuration(duration, BelmontEncounter.EffectLifetime))
                    {
                        seen.Add(entity);
                        if (manager.Exists(marker.SequenceInstance.Id))
                            belmontFires[entity] = marker.SequenceInstance.Id;
                        continue;
                    }
                    // Every remaining kind must have Scale 0 and the leap sequence; after that
                    // they are told apart only by duration.
                    if (marker.Scale != 0f || marker.SequenceGuid.GuidHash != TristanSignal.LeapSequence)
                        continue;

                    float3 position = manager.GetComponentData<Translation>(entity).Value;
                    Vector3 point = new Vector3(position.x, position.y, position.z);
                    // Pose markers only start a sequence; they draw no line.
                    if (DrawCristinaPose(manager, entity, marker, duration))
                    {
                        seen.Add(entity);
                    }
                    else if (DrawTristanWarning(manager, entity, duration, point) ||
                             DrawBelmontLane(manager, entity, marker, duration, point) ||
                             DrawCristinaMark(manager, entity, marker, duration, point))
                    {
                        seen.Add(entity);
                    }
                    else if (IsDuration(duration, JadeEncounter.ShotSoundMarkerTime))
                    {
                        seen.Add(entity);
                        // If playback fails the marker is not recorded, so the sound is retried on
                        // the next pass while the marker lives.
                        if (!heardShots.Contains(entity) && TryPlayShotSound(new Vector3(position.x, position.y, position.z)))
                            heardShots.Add(entity);
                    }
                    else if (JadeEncounter.TryReadAimPerch(duration, true, out float3 perch))
                    {
                        seen.Add(entity);
                        Vector3 from = new Vector3(perch.x, perch.y + JadeEncounter.MuzzleHeight, perch.z);
                        Vector3 to = new Vector3(position.x, position.y + 0.04f, position.z);
                        // Fraction along from→to where the height reaches the interception height
                        // above the marker; InverseLerp clamps it to 0..1. Example: from.y 2.04,
                        // to.y 0.04 and an interception height of 0.5 with the marker at y 0 give
                        // (0.5−2.04)/(0.04−2.04) = 0.77.
                        float groundAt = Mathf.InverseLerp(from.y, to.y, position.y + JadeEncounter.InterceptionHeight);
                        TraceVisual trace = GetTrace(entity, now);
                        // The ground line runs 0.16 above the marker, from under that crossing
                        // point to the marker.
                        SetTrace(trace, from, to, Vector3.Lerp(from, to, groundAt), position.y + 0.16f);
                        // The secondary target is the entity whose animation is driven, with
                        // MineWarningSeconds as the clip's total time.
                        AdvanceTracePose(manager, marker.SecondaryTarget.GetSyncedEntityOrNull(), trace, now, JadeEncounter.MineWarningSeconds);
                    }
                    else if (DrawMine(manager, entity, marker, duration, new Vector3(position.x, position.y, position.z), now))
                    {
                        seen.Add(entity);
                    }
                    else if (JadeEncounter.TryReadAimPerch(duration, false, out float3 targetPerch))
                    {
                        seen.Add(entity);
                        Translation targetTranslation = default;
                        // The aim follows the live target when its Translation can be read,
                        // otherwise the marker's own position.
                        float3 target = manager.TryGetComponentData(marker.Target.GetSyncedEntityOrNull(), ref targetTranslation)
                            ? targetTranslation.Value
                            : position;
                        TraceVisual trace = GetTrace(entity, now);
                        Vector3 from = new Vector3(targetPerch.x, targetPerch.y + JadeEncounter.MuzzleHeight, targetPerch.z);
                        Vector3 to = new Vector3(target.x, target.y + JadeEncounter.AimHeight, target.z);
                        // Passing from as groundStart makes the ground line start directly under
                        // the muzzle.
                        SetTrace(trace, from, to, from, target.y + 0.16f);
                        AdvanceTracePose(manager, marker.SecondaryTarget.GetSyncedEntityOrNull(), trace, now, JadeEncounter.TelegraphTime);
                    }
                }
            }
            finally
            {
                entities.Dispose();
            }

            // Keeps heardShots limited to markers that still exist.
            heardShots.RemoveWhere(entity => !seen.Contains(entity));

            // Removal is done through expired, which is emptied after each of the four sweeps.
            foreach (var (entity, trace) in traces)
            {
                if (!seen.Contains(entity))
                {
                    UnityEngine.Object.Destroy(trace.Line.gameObject);
                    UnityEngine.Object.Destroy(trace.Ground.gameObject);
                    expired.Add(entity);
                }
            }
            foreach (Entity entity in expired)
                traces.Remove(entity);
            expired.Clear();

            foreach (var (entity, mine) in mines)
            {
                if (!seen.Contains(entity))
                {
                    UnityEngine.Object.Destroy(mine.Line.gameObject);
                    expired.Add(entity);
                }
            }
            foreach (Entity entity in expired)
                mines.Remove(entity);
            expired.Clear();

            foreach (var (entity, warning) in floorWarnings)
            {
                if (!seen.Contains(entity))
                {
                    UnityEngine.Object.Destroy(warning.gameObject);
                    expired.Add(entity);
                }
            }
            foreach (Entity entity in expired)
                floorWarnings.Remove(entity);
            expired.Clear();

            // This also stops sequences started by DrawCristinaPose, because they are kept in the
            // same dictionary.
            foreach (var (entity, sequence) in belmontFires)
            {
                if (!seen.Contains(entity))
                {
                    TristanVisualSequence.Stop(manager, sequence);
                    expired.Add(entity);
                }
            }
            foreach (Entity entity in expired)
                belmontFires.Remove(entity);
            expired.Clear();
        }

        /// <summary>
        /// Warnings are built once per marker and never moved afterwards. Returning true on later
        /// passes only keeps them in seen.
        /// </summary>
        private bool DrawTristanWarning(EntityManager manager, Entity entity, float duration, Vector3 point)
        {
            bool ring = IsDuration(duration, TristanSignal.IndividualCircleMarkerTime);
            bool wideRing = IsDuration(duration, TristanSignal.GroupCircleMarkerTime);
            bool lane = IsDuration(duration, TristanSignal.ExecutionLaneMarkerTime);
            if (!ring && !wideRing && !lane)
                return false;
            if (floorWarnings.ContainsKey(entity))
                return true;
            Rotation rotation = default;
            // A lane marker without Rotation is claimed but not drawn, so it is retried on each
            // pass until Rotation appears.
            if (lane && !manager.TryGetComponentData(entity, ref rotation))
                return true;

            GameObject root = new GameObject("TristanAviso");
            // Turning the root 90° about X and using TransformZ alignment lays the line's flat
            // face on the ground.
            root.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            point.y += 0.08f;
            if (lane)
            {
                // The lane runs 1.7 wide from the origin decoded out of the marker's rotation to
                // the marker itself.
                float3 origin = TristanSignal.DecodeLineOrigin(new float3(point.x, point.y, point.z), rotation.Value);
                LineRenderer line = CreateLine(root, true, 2, 1.7f, new Color(1f, 0.1f, 0.09f, 0.48f));
                line.alignment = LineAlignment.TransformZ;
                line.SetPosition(0, new Vector3(origin.x, origin.y, origin.z));
                line.SetPosition(1, point);
                floorWarnings.Add(entity, line);
                return true;
            }

            // Group rings use radius 3 and width 0.25 in green; individual rings use 1.25 and 0.16
            // in blue.
            float radius = wideRing ? 3f : 1.25f;
            Color color = wideRing ? new Color(0.13f, 1f, 0.35f, 0.96f) : new Color(0.13f, 0.74f, 1f, 0.96f);
            LineRenderer circle = CreateLine(root, true, 64, wideRing ? 0.25f : 0.16f, color);
            circle.alignment = LineAlignment.TransformZ;
            circle.loop = true;
            for (int i = 0; i < 64; i++)
            {
                float angle = i * RingStep;
                circle.SetPosition(i, point + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * radius);
            }
            floorWarnings.Add(entity, circle);
            return true;
        }

        /// <summary>
        /// Lane lines are fixed when created; the whip line is repositioned on every pass.
        /// </summary>
        private bool DrawBelmontLane(EntityManager manager, Entity entity, SpawnSequenceForEntity marker, float duration, Vector3 center)
        {
            bool forwardLane = IsDuration(duration, BelmontEncounter.WarningX);
            bool sideLane = IsDuration(duration, BelmontEncounter.WarningZ);
            bool wideForward = IsDuration(duration, BelmontEncounter.DangerTileMarker);
            bool wideSafe = IsDuration(duration, BelmontEncounter.SafeTileMarker);
            bool whip = IsDuration(duration, BelmontEncounter.ChainMarker);
            if (!forwardLane && !sideLane && !wideForward && !wideSafe && !whip)
                return false;

            if (!floorWarnings.TryGetValue(entity, out LineRenderer line))
            {
                Color color = wideSafe ? new Color(0.13f, 1f, 0.49f, 0.28f)
                    : whip ? new Color(1f, 0.65f, 0.15f, 0.75f)
                    : new Color(1f, 0.08f, 0.09f, 0.187f);
                GameObject root = new GameObject("BelmontFaixaChicote");
                // Widths: whip 0.16, either wide tile 5, plain lanes 2.5.
                line = CreateLine(root, true, 2, whip ? 0.16f : wideSafe || wideForward ? 5f : 2.5f, color);
                if (!whip)
                {
                    root.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                    line.alignment = LineAlignment.TransformZ;
                    center.y += 0.055f;
                    // Each lane is 5 long and centred on the marker. Only forwardLane runs along
                    // Z; every other lane runs along X.
                    Vector3 half = (forwardLane ? Vector3.forward : Vector3.right) * 2.5f;
                    line.SetPosition(0, center - half);
                    line.SetPosition(1, center + half);
                }
                floorWarnings.Add(entity, line);
            }

            // The whip starts at the secondary target when its position is readable, else at the
            // origin decoded from the marker's rotation, else at the marker itself. Both ends are
            // lifted 1 unit, and the line keeps the default alignment.
            if (whip)
            {
                Translation sourceTranslation = default;
                Rotation rotation = default;
                float3 origin = new float3(center.x, center.y, center.z);
                if (manager.TryGetComponentData(marker.SecondaryTarget.GetSyncedEntityOrNull(), ref sourceTranslation))
                    origin = sourceTranslation.Value;
                else if (manager.TryGetComponentData(entity, ref rotation))
                    origin = TristanSignal.DecodeLineOrigin(origin, rotation.Value);
                line.SetPosition(0, new Vector3(origin.x, origin.y + 1f, origin.z));
                line.SetPosition(1, center + Vector3.up);
            }
            return true;
        }

        /// <summary>
        /// Markers are identified only by this ±0.015 tolerance. Example: 2.49 matches 2.5
        /// (difference 0.01), while 2.48 does not (0.02).
        /// </summary>
        private static bool IsDuration(float value, float expected)
        {
            return MathF.Abs(value - expected) < 0.015f;
        }

        /// <summary>
        /// Plays the nun cast sequence on the target once per marker. The belmontFires entry is
        /// written even when the lookup fails and sequence stays Entity.Null, so a failed lookup is
        /// not retried. A target without Translation returns true without writing an entry, so that
        /// case is retried.
        /// </summary>
        private bool DrawCristinaPose(EntityManager manager, Entity entity, SpawnSequenceForEntity marker, float duration)
        {
            bool aoeCast = IsDuration(duration, CristinaEncounter.SermonPose);
            if (!aoeCast && !IsDuration(duration, CristinaEncounter.PrayerPose) || world == null)
                return false;
            if (belmontFires.ContainsKey(entity))
                return true;

            Entity target = marker.Target.GetSyncedEntityOrNull();
            Translation targetTranslation = default;
            if (!manager.TryGetComponentData(target, ref targetTranslation))
                return true;

            // Chain: ability name → prefab GUID → ability prefab → cast sequence data → sequence
            // prefab, which must carry SequenceAsset; any missing link skips playback.
            PrefabLookupMap lookup = PrefabCollectionSystem.GetPrefabLookupMap(world);
            string abilityName = aoeCast ? "AB_Nun_AoE_Cast" : "AB_Nun_HealingChannel_Cast";
            PrefabGUID ability = default;
            AbilityCastSequenceData castSequence = default;
            Entity sequence = Entity.Null;
            if (lookup.TryGetPrefabGuidWithName(abilityName, ref ability, true) &&
                lookup.GuidToEntityMap.TryGetValue(ability, out Entity abilityPrefab) &&
                manager.TryGetComponentData(abilityPrefab, ref castSequence) &&
                lookup.GuidToEntityMap.TryGetValue(castSequence.SequencePrefab.ToPrefabGUID(), out Entity sequencePrefab) &&
                manager.HasComponent<SequenceAsset>(sequencePrefab))
            {
                TristanVisualSequence.Play(manager, target, sequencePrefab, targetTranslation, out sequence);
            }
            belmontFires[entity] = sequence;
            return true;
        }

        /// <summary>
        /// Duration picks the shape: wide bands, a raised tether, narrow lanes or 64-point bell
        /// rings. Fire durations count as lanes too, with their own colour.
        /// </summary>
        private bool DrawCristinaMark(EntityManager manager, Entity entity, SpawnSequenceForEntity marker, float duration, Vector3 point)
        {
            bool forwardWide = IsDuration(duration, CristinaEncounter.SermonX);
            bool sideWide = IsDuration(duration, CristinaEncounter.SermonZ);
            bool tether = IsDuration(duration, CristinaEncounter.RelicBeam);
            bool sideLane = IsDuration(duration, CristinaEncounter.CrossX) || IsDuration(duration, CristinaEncounter.FireX);
            bool forwardLane = IsDuration(duration, CristinaEncounter.CrossZ) || IsDuration(duration, CristinaEncounter.FireZ);
            bool burning = IsDuration(duration, CristinaEncounter.FireX) || IsDuration(duration, CristinaEncounter.FireZ);
            bool blueRing = IsDuration(duration, CristinaEncounter.BellBlue);
            bool plainRing = IsDuration(duration, CristinaEncounter.BellGold);
            bool purpleRing = IsDuration(duration, CristinaEncounter.BellViolet);
            if (!forwardWide && !sideWide && !tether && !sideLane && !forwardLane && !blueRing && !plainRing && !purpleRing)
                return false;

            bool ring = blueRing || plainRing || purpleRing;
            bool wide = forwardWide || sideWide;
            if (!floorWarnings.TryGetValue(entity, out LineRenderer line))
            {
                GameObject root = new GameObject("CristinaAviso");
                // The colour checks run in order, so blue and violet rings win over fire, fire
                // over plain lanes, and the gold fallback covers gold rings, wide bands and the
                // tether.
                Color color = blueRing ? new Color(0.14f, 0.82f, 1f, 0.96f)
                    : purpleRing ? new Color(0.88f, 0.33f, 1f, 0.96f)
                    : burning ? new Color(1f, 0.26f, 0.07f, 0.68f)
                    : sideLane || forwardLane ? new Color(1f, 0.13f, 0.31f, 0.65f)
                    : new Color(1f, 0.76f, 0.16f, wide ? 0.39f : 0.97f);
                // Wide bands are 2.5 wide, rings and the tether 0.21, lanes 0.85.
                float width = wide ? 2.5f : ring ? 0.21f : tether ? 0.21f : 0.85f;
                line = CreateLine(root, true, ring ? 64 : 2, width, color);
                if (!tether)
                {
                    root.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                    line.alignment = LineAlignment.TransformZ;
                }
                line.loop = ring;
                floorWarnings.Add(entity, line);
            }

            // The tether is repositioned on every pass, with the same origin fallback as the
            // Belmont whip. It is raised 1.45 at the source and 0.9 at the marker.
            if (tether)
            {
                Translation sourceTranslation = default;
                Rotation rotation = default;
                float3 end = new float3(point.x, point.y, point.z);
                float3 origin = end;
                if (manager.TryGetComponentData(marker.SecondaryTarget.GetSyncedEntityOrNull(), ref sourceTranslation))
                    origin = sourceTranslation.Value;
                else if (manager.TryGetComponentData(entity, ref rotation))
                    origin = TristanSignal.DecodeLineOrigin(end, rotation.Value);
                line.SetPosition(0, new Vector3(origin.x, origin.y + 1.45f, origin.z));
                line.SetPosition(1, point + Vector3.up * 0.9f);
                return true;
            }

            Translation targetTranslation = default;
            // Rings and lanes follow the live Target when its position is readable and are redrawn
            // every pass, 0.09 above the ground.
            if (manager.TryGetComponentData(marker.Target.GetSyncedEntityOrNull(), ref targetTranslation))
                point = new Vector3(targetTranslation.Value.x, targetTranslation.Value.y, targetTranslation.Value.z);
            point.y += 0.09f;
            if (ring)
            {
                for (int i = 0; i < 64; i++)
                {
                    float angle = i * RingStep;
                    // Bell rings have a fixed radius of 1.35.
                    line.SetPosition(i, point + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * 1.35f);
                }
            }
            else
            {
                // Bands have a half length of 2.5 and lanes 2.8; the forward variants run along Z.
                float halfLength = wide ? 2.5f : 2.8f;
                Vector3 half = (forwardWide || forwardLane ? Vector3.forward : Vector3.right) * halfLength;
                line.SetPosition(0, point - half);
                line.SetPosition(1, point + half);
            }
            return true;
        }

        private bool TryPlayShotSound(Vector3 position)
        {
            // Prefers the studio in the tracked world and falls back to the default injection
            // world when that one is missing or not initialized.
            StudioManager studio = world?.GetExistingSystemManaged<StudioManagerSystem>()?.StudioManager;
            if (studio == null || !studio.IsInitialized)
                studio = World.DefaultGameObjectInjectionWorld?.GetExistingSystemManaged<StudioManagerSystem>()?.StudioManager;

            EventDescription description = default;
            EventInstance instance = default;
            if (studio == null || !studio.IsInitialized ||
                studio.StudioSystem.getEventByID(ShotSound, ref description) != FMOD.RESULT.OK ||
                description.createInstance(ref instance) != FMOD.RESULT.OK)
                return false;
            try
            {
                return instance.set3DAttributes(RuntimeUtils.To3DAttributes(position)) == FMOD.RESULT.OK &&
                       instance.start() == FMOD.RESULT.OK;
            }
            finally
            {
                // Releasing right after start is FMOD's fire-and-forget pattern: the instance
                // keeps playing and is freed when it ends. Release also runs when a call fails.
                instance.release();
            }
        }

        /// <summary>
        /// Creates the air and ground lines on a marker's first aim pass and stamps them with that
        /// pass's time, which AdvanceTracePose measures from.
        /// </summary>
        private TraceVisual GetTrace(Entity entity, long now)
        {
            if (traces.TryGetValue(entity, out TraceVisual trace))
                return trace;
            LineRenderer line = CreateLine(new GameObject("JadeMiraTraida"), true, 2, 0.12f, new Color(1f, 0.04f, 0.08f, 0.25f));
            LineRenderer ground = CreateLine(new GameObject("JadeMiraNoChao"), true, 2, 0.052f, new Color(1f, 0.04f, 0.08f, 0.15f));
            trace = new TraceVisual(line, ground, now);
            traces.Add(entity, trace);
            log.LogInfo($"JADE_MIRA_VISUAL marcador={entity}");
            return trace;
        }

        /// <summary>
        /// The ground line is flattened to the given floor height and keeps only the x and z of its
        /// two ends.
        /// </summary>
        private static void SetTrace(TraceVisual trace, Vector3 from, Vector3 to, Vector3 groundStart, float floor)
        {
            trace.Line.SetPosition(0, from);
            trace.Line.SetPosition(1, to);
            trace.Ground.SetPosition(0, new Vector3(groundStart.x, floor, groundStart.z));
            trace.Ground.SetPosition(1, new Vector3(to.x, floor, to.z));
        }

        /// <summary>
        /// Tries the aim clip only between 0.22 s and 0.8 s after the trace appeared, and stops
        /// trying once it succeeds. The clip is given the time that remains: a duration of 1.5 at
        /// an elapsed 0.3 gives 1.2.
        /// </summary>
        private void AdvanceTracePose(EntityManager manager, Entity jade, TraceVisual trace, long now, float duration)
        {
            double elapsed = (double)(now - trace.Started) / Stopwatch.Frequency;
            if (!trace.Aiming && elapsed >= 0.22 && elapsed <= 0.8)
                trace.Aiming = TryAimWithNativeClip(manager, jade, duration - (float)elapsed);
        }

        /// <summary>
        /// A throw is a short moving segment; a blast is an expanding, fading 24-point ring. Both
        /// are timed from the marker's first pass.
        /// </summary>
        private bool DrawMine(EntityManager manager, Entity entity, SpawnSequenceForEntity marker, float duration, Vector3 point, long now)
        {
            bool throwing = IsDuration(duration, JadeEncounter.MineShotMarkerTime);
            bool exploding = IsDuration(duration, JadeEncounter.MineBlastMarkerTime);
            if (!throwing && !exploding)
                return false;

            if (!mines.TryGetValue(entity, out var mine))
            {
                Color color = new Color(1f, 0.13f, 0.04f, 0.8f);
                LineRenderer line = CreateLine(new GameObject("JadeCampoMinado"), true, throwing ? 2 : 24, exploding ? 0.14f : 0.065f, color);
                line.loop = !throwing;
                mine = (line, now);
                mines.Add(entity, mine);
            }
            float elapsed = (float)(now - mine.Started) / Stopwatch.Frequency;

            if (throwing)
            {
                Translation ownerTranslation = default;
                if (manager.TryGetComponentData(marker.Target.GetSyncedEntityOrNull(), ref ownerTranslation))
                {
                    Vector3 from = new Vector3(ownerTranslation.Value.x, ownerTranslation.Value.y + JadeEncounter.MuzzleHeight, ownerTranslation.Value.z);
                    // The head reaches the target after 0.35 s and the tail trails 0.23 behind.
                    // Example: at 0.175 s progress is 0.5, so the segment spans 0.27 to 0.5 of the
                    // way. With no readable owner the line is left as it is, but the marker stays
                    // claimed.
                    float progress = Mathf.Clamp01(elapsed / 0.35f);
                    Vector3 to = point + Vector3.up * 0.04f;
                    mine.Line.SetPosition(0, Vector3.Lerp(from, to, Mathf.Max(0f, progress - 0.23f)));
                    mine.Line.SetPosition(1, Vector3.Lerp(from, to, progress));
                }
                return true;
            }

            // Alpha falls from 1 to 0 over the first second while the radius grows from 0.5 to 2.8
            // over the first half second. Example: at 0.25 s the radius is 1.65 and the alpha
            // 0.75.
            Color fade = new Color(1f, 0.21f, 0.03f, 1f - Mathf.Clamp01(elapsed));
            mine.Line.startColor = mine.Line.endColor = fade;
            float radius = 0.5f + Mathf.Clamp01(elapsed * 2f) * 2.3f;
            for (int i = 0; i < mine.Line.positionCount; i++)
            {
                float angle = i * (MathF.Tau / mine.Line.positionCount);
                mine.Line.SetPosition(i, point + new Vector3(radius * Mathf.Cos(angle), 0.14f, radius * Mathf.Sin(angle)));
            }
            return true;
        }

        /// <summary>
        /// Returns true without queuing a clip when the entity is already casting, which also ends
        /// further attempts. Otherwise it scans every HybridModel for the one bound to this entity,
        /// creating and disposing the query on each call.
        /// </summary>
        private bool TryAimWithNativeClip(EntityManager manager, Entity jade, float duration)
        {
            if (!manager.Exists(jade))
                return false;
            AbilityBar_Shared abilityBar = default;
            if (manager.TryGetComponentData(jade, ref abilityBar) && abilityBar.SyncedIsCasting)
                return true;

            EntityQuery query = manager.CreateEntityQuery(new[] { ComponentType.ReadOnly<HybridModel>() });
            try
            {
                NativeArray<Entity> models = query.ToEntityArray(Allocator.Temp);
                try
                {
                    foreach (Entity model in models)
                    {
                        if (manager.GetComponentData<HybridModel>(model).GameplayEntity != jade)
                            continue;
                        Entity animator = model;
                        HybridModelDOTSAnimator dotsAnimator = default;
                        // The model is used as the animator when it has the buffer itself,
                        // otherwise the animator entity named by its DOTS animator component.
                        if (!manager.HasBuffer<AnimatorPlayAnimationBuffer>(animator) && manager.TryGetComponentData(model, ref dotsAnimator))
                            animator = dotsAnimator.AnimatorEntity;
                        if (!manager.Exists(animator) || !manager.HasBuffer<AnimatorPlayAnimationBuffer>(animator))
                            continue;

                        var play = new AnimatorPlayAnimationBuffer
                        {
                            StateNameHash = Animator.StringToHash(SnipeClip),
                            BlendInTime = 0.12f,
                            Duration = duration,
                            PlaybackSpeed = 1f,
                            AnimationType = default,
                            AnimationLayerEnum = default,
                            AnimationScaleMode = SnipeScaleMode
                        };
                        if (AnimationName != null)
                        {
                            // SetValue on a struct acts on a boxed copy, so the box is unboxed
                            // back into play; setting the field on the unboxed struct directly
                            // would lose the change.
                            object boxed = play;
                            AnimationName.SetValue(boxed, new FixedString64Bytes(SnipeClip));
                            play = (AnimatorPlayAnimationBuffer)boxed;
                        }
                        // Appends one play request to the first matching animator and stops
                        // looking.
                        manager.GetBuffer<AnimatorPlayAnimationBuffer>(animator, false).Add(play);
                        log.LogInfo($"JADE_SNIPE_CLIPE chefe={jade} animação={SnipeClip}");
                        return true;
                    }
                }
                finally
                {
                    models.Dispose();
                }
            }
            finally
            {
                query.Dispose();
            }
            return false;
        }

        /// <summary>
        /// The material is created on first use and shared by every line until Clear destroys it.
        /// On failure the new root object is destroyed before the exception reaches Update's
        /// handler.
        /// </summary>
        private LineRenderer CreateLine(GameObject root, bool worldSpace, int points, float width, Color color)
        {
            try
            {
                if (material == null)
                {
                    Shader shader = Shader.Find("Sprites/Default");
                    if (shader == null)
                        shader = Shader.Find("Universal Render Pipeline/Unlit");
                    if (shader == null)
                        throw new InvalidOperationException("Shader da linha de mira indisponível.");
                    material = new Material(shader);
                }
                LineRenderer line = root.AddComponent<LineRenderer>();
                line.sharedMaterial = material;
                line.useWorldSpace = worldSpace;
                line.positionCount = points;
                line.startWidth = line.endWidth = width;
                line.startColor = line.endColor = color;
                return line;
            }
            catch
            {
                UnityEngine.Object.Destroy(root);
                throw;
            }
        }

        /// <summary>
        /// Only the world being tracked triggers a teardown; other closing worlds are ignored.
        /// </summary>
        internal void WorldClosing(World closing)
        {
            if (world != null && world.SequenceNumber == closing.SequenceNumber)
                Clear();
        }

        internal void Clear()
        {
            foreach (TraceVisual trace in traces.Values)
            {
                // The null checks use Unity's overloaded equality, which is also true for objects
                // that were already destroyed.
                if (trace.Line != null)
                    UnityEngine.Object.Destroy(trace.Line.gameObject);
                if (trace.Ground != null)
                    UnityEngine.Object.Destroy(trace.Ground.gameObject);
            }
            traces.Clear();
            foreach (var mine in mines.Values)
            {
                if (mine.Line != null)
                    UnityEngine.Object.Destroy(mine.Line.gameObject);
            }
            mines.Clear();
            foreach (LineRenderer warning in floorWarnings.Values)
            {
                if (warning != null)
                    UnityEngine.Object.Destroy(warning.gameObject);
            }
            floorWarnings.Clear();

            // Sequences can only be stopped while their world still exists; otherwise the entries
            // are just dropped.
            if (world != null && world.IsCreated)
            {
                foreach (Entity sequence in belmontFires.Values)
                    TristanVisualSequence.Stop(world.EntityManager, sequence);
            }
            belmontFires.Clear();
            expired.Clear();
            seen.Clear();
            heardShots.Clear();
            if (material != null)
                UnityEngine.Object.Destroy(material);
            material = null;
            // Resetting nextFrame and reported lets the next Update run at once and log a new
            // error.
            if (world != null && world.IsCreated)
                markers.Dispose();
            world = null;
            nextFrame = 0L;
            reported = false;
        }

        /// <summary>
        /// A record is a reference type, so setting Aiming on the value read from traces changes
        /// the stored entry.
        /// </summary>
        private sealed record TraceVisual(LineRenderer Line, LineRenderer Ground, long Started)
        {
            internal bool Aiming;
        }
    }
}
