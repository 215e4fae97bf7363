/*
 * Runs a timed boss beam phase and its failure penalty. AngelRelay picks a straight lane out from
 * the boss, lays warning markers along it (plus a rune beside it when only one player is listed),
 * starts the boss beam channel, and then, each time Update reaches the scheduled time, checks the
 * expected spot and advances a 15-tick counter. A failed check ends the phase and calls
 * AngelRoomWipe.Trigger, which sends a large health loss to every listed player and queues them. A
 * later Resolve, at least 0.15 s on, kills any queued player still alive. All state lives in
 * instance fields, so the expected order is CanStart, TryStart, then repeated Update, with Cancel
 * or ResetAttempt to tear everything down.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using ProjectM.Shared;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace WolfDashMechanic
{
    // Role swap for the Angel beam. If only one group member is live, that player alternates
    // between the beam lane and a marked rune outside it. Otherwise the players take turns receiving the beam.
    internal sealed class AngelRelay
    {
        /// <summary>
        /// Fraction of max health at or below which the phase may start, so 65% or lower.
        /// </summary>
        internal const float HealthThreshold = 0.65f;
        private const float TickInterval = 2f;
        private const float Preparation = 4f;
        private const float SoloSwapInterval = 3f;
        /// <summary>
        /// At 3 ticks per turn, 15 ticks give turns starting at internal ticks 0, 3, 6, 9 and 12,
        /// which are ticks 1, 4, 7, 10 and 13 as shown to players.
        /// </summary>
        private const int TicksPerTurn = 3, RequiredSwaps = 4, TotalTicks = 15;
        /// <summary>
        /// RuneRadius works out to 2.1, a little wider than the lane half-width of 1.5, so standing
        /// on the rune is checked with more slack.
        /// </summary>
        private const float Radius = 1.5f, RuneRadius = Radius + 0.6f, RuneOffset = 4f;
        private const float SwapMarkerDistance = 3.5f, MaxLength = 17f;
        private readonly List<Entity> markers = new();
        private readonly ManualLogSource log;
        private Entity beam, swapPulse, effectPrefab, warningPrefab;
        private float3 origin, rune;
        private float2 direction;
        private float length;
        private quaternion rotation;
        private bool solo, finished;
        private int tick, consecutive;
        private Entity lastReceiver;
        private double nextTick;
        /// <summary>
        /// Cancel sets nextTick back to 0, so a zero here means no phase is running.
        /// </summary>
        internal bool IsActive => nextTick != 0;
        /// <summary>
        /// Counts as success only when the counter reached 15. A failure finishes with tick below
        /// 15, so it never counts as completed.
        /// </summary>
        internal bool Completed => !IsActive && tick == TotalTicks;
        /// <summary>
        /// True for internal ticks 3–5 and 9–11 in solo mode. For example, tick 4 gives 4/3 = 1,
        /// which is odd, so it is a rune turn. Tick 6 gives 2, which is even, so it is a lane turn.
        /// </summary>
        private bool RuneTurn => solo && (tick / TicksPerTurn) % 2 == 1;

        public AngelRelay(ManualLogSource log) => this.log = log;

        internal bool CanStart(Health health)
        {
            // The finished flag blocks a second try after success or failure until ResetAttempt
            // clears it. The positive max-health check keeps the threshold test from passing on an
            // empty health pool.
            return !finished && !IsActive && health.Value > 0 && health.MaxHealth.Value > 0 &&
                health.Value <= HealthThreshold * health.MaxHealth.Value;
        }

        internal bool TryStart(World world, Entity boss, float3 center, quaternion roomFacing,
            Func<float3, bool> inRoom, List<(Entity player, float3 position)> players, double now)
        {
            var manager = world.EntityManager;
            var mapper = world.GetExistingSystemManaged<ServerScriptMapper>();
            var prefabs = PrefabCollectionSystem.GetPrefabLookupMap(world);
            solo = players.Count == 1;
            // Any missing piece, whether the mapper, the spear prefab or a clear lane, marks the
            // phase finished. The phase is then not retried until ResetAttempt.
            if (mapper is null || !prefabs.GuidToEntityMap.TryGetValue(new PrefabGUID(AngelWave.SpearPrefab), out warningPrefab) ||
                !TryFindTrack(world, center, roomFacing, solo, inRoom, out direction, out length, out rune))
            {
                finished = true;
                log.LogWarning($"ANJO_REVEZAMENTO_SEM_FAIXA chefe={boss}");
                return false;
            }
            origin = center;
            rotation = quaternion.LookRotationSafe(new float3(direction.x, 0, direction.y), new float3(0, 1, 0));
            var engine = mapper.GetServerGameManager();
            effectPrefab = engine._NetworkedSequence;
            // Solo runs get 4 extra seconds of marker and beam lifetime because their swap ticks
            // are spaced 3 s apart instead of 2 s.
            var duration = 36f + (solo ? 4f : 0f);
            try
            {
                // Markers start at 1.5 and are spaced 1.8 apart. For example, a 12-unit lane gets
                // markers at 1.5, 3.3, 5.1, 6.9, 8.7 and 10.5.
                for (var offset = Radius; offset <= length; offset += Radius * 1.2f)
                    Mark(manager, Along(offset), duration);
                // The rune is added last so that Update can find it as markers[^1].
                if (solo) Mark(manager, rune, duration);
                PaladinBeam.Face(manager, boss, rotation);
                beam = PaladinBeam.BeginChannel(manager, engine, boss, center, rotation, duration);
                if (beam == Entity.Null) { Cancel(manager); finished = true; log.LogWarning($"ANJO_REVEZAMENTO_SEM_RAIO chefe={boss}"); return false; }
                tick = 0; consecutive = 0; lastReceiver = Entity.Null;
                nextTick = now + Preparation;
                AngelSeals.TellPlayers(manager, players, solo
                    ? "Revezamento da Luz! Comece nos círculos em linha. Quando o chat mandar trocar, vá ao círculo aceso fora da faixa."
                    : "Revezamento da Luz! Interceptem o raio. Troquem quem fica na frente nos ticks 4, 7, 10 e 13.");
                log.LogInfo($"ANJO_REVEZAMENTO_INICIO chefe={boss} solo={solo} origem={origin} alcance={length} runa={rune}");
            }
            catch { Cancel(manager); finished = true; throw; }
            return true;
        }

        internal void Update(World world, Entity boss, List<(Entity player, float3 position)> players, AngelRoomWipe wipe, double now)
        {
            if (now < nextTick) return;
            var manager = world.EntityManager;
            // If the beam or the first or rune marker is gone, or the first marker still carries
            // SpawnTag, the phase ends quietly with no wipe.
            if (!manager.Exists(beam) || !manager.Exists(markers[0]) || manager.HasComponent<SpawnTag>(markers[0]) ||
                (solo && !manager.Exists(markers[^1])))
            {
                log.LogWarning($"ANJO_REVEZAMENTO_AVISO_PERDIDO chefe={boss}");
                Finish(manager);
                return;
            }

            var swapDue = tick > 0 && tick % TicksPerTurn == 0;
            var found = TryFindReceiver(players, out var receiver);
            // During a rune turn, a found receiver that is not Entity.Null means someone stood in
            // the lane rather than on the rune. Either that or an empty rune fails. On rune turns
            // RecordTick is skipped, so lastReceiver and consecutive are left unchanged.
            var failure = RuneTurn && (!found || receiver != Entity.Null) ? "a runa fora da faixa ficou vazia" : RecordTick(found, receiver, swapDue);
            if (failure is not null)
            {
                if (solo) foreach (var (_, position) in players)
                    log.LogInfo($"ANJO_REVEZAMENTO_POSICAO jogador={position} distancia_runa={math.distance(position.xz, rune.xz):F2} esperado={(RuneTurn ? "runa" : "faixa")}");
                // The wipe is triggered before the impact markers and chat message, and it queues
                // every listed player.
                Finish(manager); wipe.Trigger(manager, boss, players, now);
                if (players.Count > 0)
                {
                    foreach (var offset in new[] { 2f, length * .5f, length }) MarkImpact(manager, Along(offset));
                    AngelSeals.TellPlayers(manager, players, "Revezamento falhou: " + failure + ". Explosão em toda a sala!");
                }
                // tick + 1 reports the failed tick in the same 1-based form that players see.
                log.LogInfo($"ANJO_REVEZAMENTO_FALHA chefe={boss} tick={tick + 1}/{TotalTicks} motivo={failure}");
                return;
            }

            tick++;
            // At tick 15 this gives (15-1)/3 = 4 swaps, matching RequiredSwaps.
            var swaps = (tick - 1) / TicksPerTurn;
            if (tick == TotalTicks) { Finish(manager); AngelSeals.TellPlayers(manager, players, $"Revezamento concluído. Trocas {swaps}/{RequiredSwaps}."); }
            else
            {
                var nextSwap = tick % TicksPerTurn == 0;
                // RuneTurn is read after the increment, so it describes the coming turn. Reaching
                // tick 3 lights the rune, and reaching tick 6 lights the lane spot 3.5 units out.
                if (nextSwap) HighlightSwap(manager, RuneTurn ? rune : Along(SwapMarkerDistance));
                var swapHint = nextSwap
                    ? solo ? (RuneTurn ? " Troca em 3 s: vá para a runa acesa!" : " Troca em 3 s: volte à faixa!")
                        : " Próximo tick: troquem quem recebe o raio!"
                    : "";
                AngelSeals.TellPlayers(manager, players, $"Raio {tick}/{TotalTicks} · Trocas {swaps}/{RequiredSwaps}.{(receiver == Entity.Null ? " Runa confirmada." : "")}{swapHint}");
                // A solo swap tick allows 3 s instead of 2 s, giving time to move between the lane
                // and the rune.
                nextTick = now + (solo && nextSwap ? SoloSwapInterval : TickInterval);
            }
            log.LogInfo($"ANJO_REVEZAMENTO_TICK chefe={boss} tick={tick}/{TotalTicks} trocas={swaps}/{RequiredSwaps} receptor={receiver}");
        }

        private string? RecordTick(bool found, Entity receiver, bool swapDue)
        {
            if (!found) return "ninguém interceptou o raio";
            if (tick != 0 && receiver == lastReceiver)
            {
                // Checked before swapDue. With 3 ticks per turn, a receiver held from the start of
                // a turn reaches 3 at the swap tick and gets this message. The missed-swap message
                // appears only if the receiver changed partway through the turn.
                if (consecutive >= 3) return "sobrecarga no quarto tick";
                if (swapDue) return "faltou a troca obrigatória";
            }
            // A new receiver, or the first tick, restarts the streak at 1.
            consecutive = tick != 0 && receiver == lastReceiver ? consecutive + 1 : 1;
            lastReceiver = receiver;
            return null;
        }

        private bool TryFindReceiver(List<(Entity player, float3 position)> players, out Entity receiver)
        {
            receiver = Entity.Null;
            var best = float.PositiveInfinity;
            var runeTurn = RuneTurn;
            foreach (var (player, position) in players)
            {
                // Players more than 1 unit above or below the boss origin are ignored, which keeps
                // other floors out.
                if (math.abs(position.y - origin.y) > 1f) continue;
                // Any player on the rune settles the rune turn at once. Entity.Null with true is
                // how the caller recognises that case.
                if (runeTurn && math.distancesq(position.xz, rune.xz) <= RuneRadius * RuneRadius) { receiver = Entity.Null; return true; }
                var relative = position.xz - origin.xz;
                var along = math.dot(relative, direction);
                // The 2D cross product gives the sideways distance from the lane line, assuming
                // direction has unit length.
                var side = math.abs(relative.x * direction.y - relative.y * direction.x);
                // Among players inside the 1.5-wide lane, the one with the smallest along
                // distance, nearest the boss, takes the beam.
                if (along >= .5f && along <= length && side <= Radius && along < best) { best = along; receiver = player; }
            }
            return receiver != Entity.Null;
        }

        private static bool TryFindTrack(World world, float3 center, quaternion roomFacing, bool solo, Func<float3, bool> inRoom,
            out float2 direction, out float length, out float3 rune)
        {
            direction = default; length = 0; rune = default;
            if (!AngelWave.TryGetRoomTiles(world, out var tiles)) return false;
            // The room's forward axis is projected onto the ground. Both it and its reverse are
            // then tried as lane directions.
            var facing = math.rotate(roomFacing, new float3(0, 0, 1)).xz;
            var side = new float2(-facing.y, facing.x);
            var heights = TileLayerUtility.GetHeightLevel(center.y);
            var polygon = TileCollisionHelper.CreateLinePolygon();
            try
            {
                var map = TileCollisionHelper.CreateMapData(polygon, tiles);
                foreach (var candidate in new[] { facing, -facing })
                {
                    var clear = 0f;
                    // Probes are taken at whole-unit steps up to 17. clear holds the last step
                    // that is still inside the room and free of static collision.
                    for (var d = 1f; d <= MaxLength; d++)
                    {
                        var ray = Shift(center, candidate * d);
                        if (!inRoom(ray) || TileMapCollisionMath.CheckStaticCircle(ref map, ray.xz, heights, Radius, (MapCollisionFlags)1)) break;
                        clear = d;
                    }
                    // A direction is rejected if it is shorter than 5 units or not longer than one
                    // already accepted. For example, clear lengths of 12 forward and 8 backward
                    // keep the forward lane.
                    if (clear < 5 || clear <= length) continue;
                    var point = Shift(center, candidate * SwapMarkerDistance + side * RuneOffset);
                    // For solo, the rune goes 3.5 units along the lane and 4 units to one side,
                    // and the other side is tried if that spot is blocked. If both are blocked,
                    // this direction is dropped even when its lane is clear.
                    if (solo && (!inRoom(point) || TileMapCollisionMath.CheckStaticCircle(ref map, point.xz, heights, RuneRadius, (MapCollisionFlags)1)))
                    {
                        point = Shift(center, candidate * SwapMarkerDistance - side * RuneOffset);
                        if (!inRoom(point) || TileMapCollisionMath.CheckStaticCircle(ref map, point.xz, heights, RuneRadius, (MapCollisionFlags)1)) continue;
                    }
                    direction = candidate; length = clear; rune = point;
                }
            }
            finally { polygon.Dispose(); }
            // length remains 0 unless some direction passed every check, which is what signals
            // failure.
            return length > 0;
        }

        private float3 Along(float distance) => Shift(origin, direction * distance);
        private static float3 Shift(float3 point, float2 offset) => point + new float3(offset.x, 0, offset.y);

        private void HighlightSwap(EntityManager manager, float3 position)
        {
            if (!manager.Exists(effectPrefab)) return;
            // Only one swap pulse is kept. The previous one is destroyed before a new one is
            // spawned.
            if (manager.Exists(swapPulse)) DestroyUtility.CreateDestroyEvent(manager, swapPulse, DestroyReason.Default, DestroyDebugReason.None);
            swapPulse = manager.Instantiate(effectPrefab);
            manager.SetComponentData(swapPulse, new SpawnSequenceForEntity { SequenceGuid = PaladinBeam.Warning, PlayOnSelf = true, Scale = 1.35f });
            manager.SetComponentData(swapPulse, new Translation { Value = position });
            manager.SetComponentData(swapPulse, new Rotation { Value = quaternion.identity });
            // Its lifetime is 6 s in group play and 7 s in solo.
            manager.SetComponentData(swapPulse, new LifeTime { Duration = Preparation + (solo ? SoloSwapInterval : TickInterval), EndAction = (LifeTimeEndAction)2 });
        }

        private void Mark(EntityManager manager, float3 position, float duration)
        {
            // Tracked in markers so that Cancel destroys it and Update can check it.
            var marker = manager.Instantiate(warningPrefab); markers.Add(marker);
            AngelWave.PrepareWarning(manager, marker, position, rotation, duration);
        }
        private void MarkImpact(EntityManager manager, float3 position)
        {
            // Impact markers are not tracked, so Cancel leaves them alone. They last only 0.25 s.
            var marker = manager.Instantiate(warningPrefab);
            AngelWave.PrepareWarning(manager, marker, position, rotation, .25f);
        }

        private void Finish(EntityManager manager)
        {
            Cancel(manager);
            finished = true;
        }

        internal void ResetAttempt(EntityManager manager)
        {
            Cancel(manager);
            // Unlike Finish, this clears finished so that CanStart can allow a fresh attempt.
            finished = false;
        }

        internal void Cancel(EntityManager manager)
        {
            foreach (var marker in markers)
                if (manager.Exists(marker)) DestroyUtility.CreateDestroyEvent(manager, marker, DestroyReason.Default, DestroyDebugReason.None);
            markers.Clear();
            if (manager.Exists(beam)) DestroyUtility.CreateDestroyEvent(manager, beam, DestroyReason.Default, DestroyDebugReason.None);
            if (manager.Exists(swapPulse)) DestroyUtility.CreateDestroyEvent(manager, swapPulse, DestroyReason.Default, DestroyDebugReason.None);
            // Zeroing nextTick makes IsActive false.
            beam = swapPulse = Entity.Null; nextTick = 0;
        }
    }

    // The kill follows the damage event after a short delay instead of in the same frame.
    internal sealed class AngelRoomWipe
    {
        private const float Damage = 10000f;
        private readonly List<Entity> targets = new();
        private double resolveAt;
        internal int PendingCount => targets.Count;
        internal bool IsPending => resolveAt != 0;

        internal void Trigger(EntityManager manager, Entity boss,
            List<(Entity player, float3 position)> players, double now)
        {
            var flags = StatChangeEvent.CreateDefaultStatChangeFlags() | 262670;
            // A Trigger with an empty player list still sets resolveAt, so IsPending becomes true
            // until the next Resolve clears it.
            resolveAt = now + .15;
            foreach (var (player, _) in players)
            {
                StatChangeEvent.CreateStatChangeEvent(manager, StatType.Health, player,
                    -Damage, flags, (StatChangeReason)1, boss);
                // Players are appended, so triggering twice before Resolve lists each of them
                // twice.
                targets.Add(player);
            }
        }

        internal bool Resolve(World world, Entity boss, double now)
        {
            // Returns true when nothing is left to resolve, and false only while waiting for the
            // delay to pass.
            if (!IsPending) return true;
            if (now < resolveAt) return false;
            var manager = world.EntityManager;
            // The kill is credited to the boss only if it still exists.
            var source = manager.Exists(boss) ? boss : Entity.Null;
            foreach (var player in targets)
                if (manager.Exists(player) && manager.TryGetComponentData(player, out Health health) && !health.IsDead && health.Value > 0)
                    StatChangeUtility.KillEntity(manager, player, source, world.Time.ElapsedTime, (StatChangeReason)1, true);
            targets.Clear();
            resolveAt = 0;
            return true;
        }
    }
}
