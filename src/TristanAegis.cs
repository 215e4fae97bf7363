/*
 * Shows a shield visual on each marked, living entity, preferring a native sequencer effect and
 * falling back to spinning line-drawn rings. Each Update receives the current set of marked
 * entities. It first stops sequences and destroys fallback objects for entities that are no longer
 * marked or alive. It then starts a sequence once per newly marked entity and positions a fallback
 * whenever that sequence is missing or ending. Start finds and caches the sequence prefab through
 * TristanVisualSequence, and Clear tears everything down and resets the caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BepInEx.Logging;
using Stunlock.Core;
using Stunlock.Sequencer;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace WolfDashMechanic
{
    internal sealed class TristanAegis
    {
        /// <summary>
        /// Asset, buff prefab and sequence name handed to TristanVisualSequence.Find to locate the
        /// native effect prefab.
        /// </summary>
        private static readonly AssetGuid ShieldGraph = AssetGuid.FromString("2d1cf0854814c0945af55010cf532e31");
        private static readonly PrefabGUID BuffSource = new(1101435246);
        private const string VisualSource = "(Sequence)AB_Illusion_PhantomAegis_Buff_MagicSource";
        private ManualLogSource log;
        /// <summary>
        /// Per target, the live sequence entity started for it, or Entity.Null when starting
        /// failed.
        /// </summary>
        private readonly Dictionary<Entity, Entity> sequences;
        /// <summary>
        /// Fallback objects per target, created only when the native sequence is absent or ending.
        /// </summary>
        private readonly Dictionary<Entity, GameObject> replacements;
        /// <summary>
        /// Scratch list of keys to drop, because the dictionaries cannot change while being
        /// enumerated; it is emptied after each pass.
        /// </summary>
        private readonly List<Entity> removed;
        private Entity sequencePrefab;
        private Material material;
        /// <summary>
        /// Set after the first start failure, so the warning is logged once until Clear.
        /// </summary>
        private bool reported;

        public TristanAegis(ManualLogSource log)
        {
            this.log = log;
            sequences = new Dictionary<Entity, Entity>();
            replacements = new Dictionary<Entity, GameObject>();
            removed = new List<Entity>();
        }

        internal void Update(World world, HashSet<Entity> marked)
        {
            var manager = world.EntityManager;
            foreach (var pair in sequences)
            {
                if (!marked.Contains(pair.Key) || !IsAlive(manager, pair.Key))
                {
                    TristanVisualSequence.Stop(manager, pair.Value);
                    removed.Add(pair.Key);
                }
            }
            foreach (var target in removed) sequences.Remove(target);
            removed.Clear();
            foreach (var pair in replacements)
            {
                if (!marked.Contains(pair.Key) || !IsAlive(manager, pair.Key))
                {
                    UnityEngine.Object.Destroy(pair.Value);
                    removed.Add(pair.Key);
                }
            }
            foreach (var target in removed) replacements.Remove(target);
            removed.Clear();
            // Targets without a Translation are skipped this frame and get no visual.
            foreach (var target in marked)
            {
                if (!IsAlive(manager, target) || !manager.TryGetComponentData(target, out Translation position)) continue;
                // A sequence is started once per target. Storing Entity.Null on failure keeps
                // Start from retrying every update.
                if (!sequences.TryGetValue(target, out var sequence) && !replacements.ContainsKey(target))
                {
                    sequence = Start(world, target, position);
                    sequences.Add(target, sequence);
                    log.LogInfo($"TRISTAN_EGIDE_VISUAL jogador={target} nativa={sequence != Entity.Null}");
                }
                // While the native sequence exists and is not flagged for destruction, the
                // fallback is left alone. Once it ends, the fallback appears and stays for as long
                // as the target is marked and alive.
                if (sequence != Entity.Null && manager.Exists(sequence) &&
                    manager.TryGetComponentData(sequence, out SequenceInstance instance) && !instance.ShouldDestroy &&
                    !instance.DestroyThisFrame) continue;
                if (!replacements.TryGetValue(target, out var visual)) replacements.Add(target, visual = CreateFallback());
                // Placed 1 unit above the target and turned 2 degrees about Y per Update call, so
                // the spin speed follows the update rate.
                visual.transform.position = new Vector3(position.Value.x, position.Value.y + 1f, position.Value.z);
                visual.transform.Rotate(0f, 2f, 0f);
            }
        }

        private Entity Start(World world, Entity target, Translation position)
        {
            var manager = world.EntityManager;
            var live = Entity.Null;
            try
            {
                // Find runs again whenever the cached prefab no longer exists, which also covers a
                // prefab that was never found.
                if (!manager.Exists(sequencePrefab))
                    sequencePrefab = TristanVisualSequence.Find(world, BuffSource, VisualSource, ShieldGraph);
                if (sequencePrefab == Entity.Null) return Entity.Null;
                TristanVisualSequence.Play(manager, target, sequencePrefab, position, out live);
                return live;
            }
            catch (Exception e)
            {
                // Stops any sequence Play created before the exception, then returns Entity.Null
                // so Update falls back to rings.
                TristanVisualSequence.Stop(manager, live);
                if (!reported) log.LogWarning("TRISTAN_EGIDE_SEQUENCIA " + e.Message);
                reported = true;
                return Entity.Null;
            }
        }

        private GameObject CreateFallback()
        {
            // One material is shared by all fallbacks. The sprite shader is tried first, then the
            // URP unlit one, and creation throws if neither exists.
            if (material == null)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) throw new InvalidOperationException("Shader da marca do Tristan indisponível.");
                material = new Material(shader);
            }
            var parent = new GameObject("TristanPhantomAegis");
            try
            {
                // Three rings: the first lies flat, and the other two are tilted 65 degrees about
                // X and turned 95 and 190 degrees about Y.
                for (var arc = 0; arc < 3; arc++)
                {
                    var child = new GameObject("AegisArc");
                    child.transform.SetParent(parent.transform, false);
                    child.transform.localRotation = Quaternion.Euler(arc == 0 ? 0f : 65f, arc * 95f, 0f);
                    var line = child.AddComponent<LineRenderer>();
                    line.sharedMaterial = material;
                    line.useWorldSpace = false;
                    line.loop = true;
                    line.positionCount = 40;
                    line.startWidth = line.endWidth = 0.075f;
                    line.startColor = new Color(0.2f, 0.95f, 1f, 0.9f);
                    line.endColor = new Color(0.45f, 0.7f, 1f, 0.9f);
                    for (var point = 0; point < line.positionCount; point++)
                    {
                        // 40 points spaced 2π/40, which is 9 degrees, apart on a radius-1.05
                        // circle in the ring's local XZ plane; loop joins the last point back to
                        // the first.
                        var angle = point * (Mathf.PI * 2f / line.positionCount);
                        line.SetPosition(point, new Vector3(1.05f * MathF.Cos(angle), 0f, 1.05f * MathF.Sin(angle)));
                    }
                }
                return parent;
            }
            catch
            {
                // A partly built parent is destroyed before the exception reaches Update.
                UnityEngine.Object.Destroy(parent);
                throw;
            }
        }

        /// <summary>
        /// An entity with no Health component counts as alive as long as it exists.
        /// </summary>
        private static bool IsAlive(EntityManager manager, Entity unit) =>
            manager.Exists(unit) && (!manager.TryGetComponentData(unit, out ProjectM.Health health) || !health.IsDead);

        /// <summary>
        /// Sequences are stopped only while the world is usable, but objects, dictionaries and the
        /// material are cleared regardless. Resetting sequencePrefab and reported makes the next
        /// start look up the prefab again and lets the warning appear once more.
        /// </summary>
        internal void Clear(World world)
        {
            if (world != null && world.IsCreated)
                foreach (var sequence in sequences.Values) TristanVisualSequence.Stop(world.EntityManager, sequence);
            sequences.Clear();
            foreach (var visual in replacements.Values) UnityEngine.Object.Destroy(visual);
            replacements.Clear();
            if (material != null) UnityEngine.Object.Destroy(material);
            material = null;
            sequencePrefab = Entity.Null;
            reported = false;
        }
    }
}
