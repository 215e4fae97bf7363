/*
 * Runs a four-stage scripted boss fight inside one castle room. Each tick an outside caller passes
 * the boss entity and the current time to Update. When the boss's health falls to the next
 * fraction in Thresholds and the boss stands on the room floor, Start opens the next phase:
 * Sermon, Tithe, Confession, then Bells. Update then sends every tick to that phase's Advance
 * method until Finish tears the phase down and sets a cooldown. The room floor is read once
 * through reflection and split into two halves, and Tithe and Bells also need three walkable sites
 * from the tile collision map. ObserveRelicStrike receives cast events from outside so players can
 * break the relic during Tithe, and Reset sends the fight back to its first phase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Scripting;
using ProjectM.Gameplay.Systems;
using ProjectM.Misc;
using ProjectM.Network;
using ProjectM.Pathfinding;
using ProjectM.Shared;
using ProjectM.Tiles;
using Sequencer;
using Stunlock.Core;
using Stunlock.Fmod;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace WolfDashMechanic
{
    internal sealed class CristinaEncounter
    {
        private enum Phase { None, Sermon, Tithe, Confession, Bells }
        /// <summary>
        /// Health fractions that gate each phase, indexed by nextPhase. With 1000 max health,
        /// Sermon may start at 900 or less, Tithe at 550, Confession at 400 and Bells at 200. There
        /// are four entries, one per non-None phase.
        /// </summary>
        private static readonly float[] Thresholds = { .9f, .55f, .4f, .2f };
        /// <summary>
        /// Bell marker codes in ringing order, so site 0 shows the first (blue) marker, site 1 the
        /// gold one and site 2 the violet one.
        /// </summary>
        private static readonly float[] BellMarkers = { BellBlue, BellGold, BellViolet };

        private readonly ManualLogSource log;
        private readonly Entity heart;
        private readonly Entity room;
        /// <summary>
        /// Reflection handles used only by BuildFloor. allFloors is invoked as a static method with
        /// the heart entity and should yield floor objects. floorRoom reads each object's owning
        /// room and floorPosition reads its float3 position.
        /// </summary>
        private readonly System.Reflection.MethodInfo allFloors;
        private readonly System.Reflection.PropertyInfo floorRoom;
        private readonly System.Reflection.PropertyInfo floorPosition;
        /// <summary>
        /// Only home.y is used here, as the room's floor height: points within 1.5 units of it
        /// count as on the floor, and marks and flashes are placed at it.
        /// </summary>
        private readonly float3 home;
        internal const int BossPrefab = -99012450;
        internal const string Group = "ev86:cristina";
        private const int RelicPrefab = -622002417;
        private const int BellPrefab = 743735705;
        private const int ImpactPrefab = -602633418;
        private const int ConfessionCircle = 1923790265;
        /// <summary>
        /// Float codes passed to TristanSignal.PublishCristinaMark to choose the mark. Sermon uses
        /// X or Z depending on splitX, and each cross or fire cross is drawn from its X and Z pair.
        /// The bell and pose codes are used for bells and boss poses.
        /// </summary>
        internal const float SermonX = 9.11f;
        internal const float SermonZ = 9.15f;
        internal const float RelicBeam = 9.19f;
        internal const float CrossX = 9.23f;
        internal const float CrossZ = 9.27f;
        internal const float FireX = 9.31f;
        internal const float FireZ = 9.35f;
        internal const float BellBlue = 15.39f;
        internal const float BellGold = 15.43f;
        internal const float BellViolet = 15.47f;
        internal const float SermonPose = 16.13f;
        internal const float PrayerPose = 16.17f;
        /// <summary>
        /// TileSize is the edge of one floor block in world units. A cross covers up to CrossReach
        /// from its centre along one axis and CrossWidth in total across the other axis, and
        /// BellRadius is the horizontal radius of a bell's trigger circle.
        /// </summary>
        internal const float TileSize = 5f;
        internal const float CrossReach = 2.8f;
        internal const float CrossWidth = .85f;
        internal const float BellRadius = 1.35f;
        /// <summary>
        /// Block coordinates of the room floor, from Block. It stays empty until BuildFloor
        /// succeeds, and Update retries the build while it is empty.
        /// </summary>
        private readonly HashSet<int2> floors = new HashSet<int2>();
        /// <summary>
        /// Floor sample points for each half, indexed by Side (two points per floor block). Sermon
        /// marks and strikes one of these lists at a time.
        /// </summary>
        private readonly List<float3>[] halves = { new List<float3>(), new List<float3>() };
        /// <summary>
        /// Marks owned by the current phase, destroyed together by Clear. During Bells it holds
        /// only the three bell markers in ringing order, so AdvanceBells can remove
        /// visuals[bellsRung].
        /// </summary>
        private readonly List<Entity> visuals = new List<Entity>();
        /// <summary>
        /// Relics or bells spawned for the current phase, stored in the same order as sites.
        /// </summary>
        private readonly List<Entity> props = new List<Entity>();
        private readonly List<float3> crosses = new List<float3>();
        private readonly List<float3> sites = new List<float3>(3);
        /// <summary>
        /// Characters that received a following cross at the start of Confession.
        /// </summary>
        private readonly HashSet<Entity> marked = new HashSet<Entity>();
        /// <summary>
        /// Index of the bell each player last stood in. A bell counts only when a player newly
        /// enters it, not for every tick spent inside.
        /// </summary>
        private readonly Dictionary<Entity, int> bellVisitors = new Dictionary<Entity, int>();
        private readonly List<(Entity Character, Entity User, float3 Position)> players = new List<(Entity, Entity, float3)>();

        private Phase phase;
        /// <summary>
        /// Index into Thresholds of the phase to start next. It equals Thresholds.Length once all
        /// four have started, and only Reset sets it back to 0.
        /// </summary>
        private int nextPhase;
        /// <summary>
        /// Sub-stage counter whose meaning depends on the phase: strikes done in Sermon, 0 to 2 in
        /// Confession, and markers shown (0 to 3) then 4 for the ringing window in Bells.
        /// </summary>
        private int step;
        private int side;
        private int bellsRung;
        private double deadline;
        /// <summary>
        /// Earliest time the next phase may start. Finish sets it 1.8 seconds after the end of a
        /// phase, a failed Start sets it 1 second ahead, and Reset sets it to 0.
        /// </summary>
        private double nextPhaseAt;
        private double fireUntil;
        private double nextFireTick;
        private bool splitX;
        /// <summary>
        /// World coordinate along the split axis that divides half 0 from half 1. It is set by
        /// BuildFloor and read by Side.
        /// </summary>
        private float splitAt;
        private Entity actualRelic;
        private Entity prayer;
        private float3 relicPoint;
        /// <summary>
        /// Sequence hash taken from ImpactPrefab's first TargetAOESequence entry. While it is 0,
        /// Flash draws nothing.
        /// </summary>
        private int impactSequence;
        private bool relicBroken;
        /// <summary>
        /// Boss move speeds saved by HoldBoss and restored by Finish. Null means nothing is held.
        /// </summary>
        private AiMoveSpeeds? originalSpeeds;
        /// <summary>
        /// Once set it is not cleared here. After the first missing-floor or missing-sites warning,
        /// neither warning is logged again.
        /// </summary>
        private bool reported;

        public CristinaEncounter(ManualLogSource log, Entity heart, Entity room, System.Reflection.MethodInfo allFloors, System.Reflection.PropertyInfo floorRoom, System.Reflection.PropertyInfo floorPosition, float3 home)
        {
            this.log = log;
            this.heart = heart;
            this.room = room;
            this.allFloors = allFloors;
            this.floorRoom = floorRoom;
            this.floorPosition = floorPosition;
            this.home = home;
        }

        /// <summary>
        /// True in Sermon, Tithe and Bells. Confession is left out, so the boss is not reported as
        /// channeling while crosses are live.
        /// </summary>
        internal bool Channeling => phase is Phase.Sermon or Phase.Tithe or Phase.Bells;

        /// <summary>
        /// Returns false only when the boss has no Health or is dead, and after resetting in that
        /// case. Every other path returns true, including while idle, spawning or without players.
        /// </summary>
        internal bool Update(World world, Entity boss, double now, bool damageEnabled)
        {
            EntityManager manager = world.EntityManager;

            if (!manager.TryGetComponentData(boss, out Health health)
                || health.IsDead
                || health.Value <= 0f
            )
            {
                Reset(manager, boss);
                return false;
            }

            // A spawning or disabled boss clears any running phase and restarts from the first
            // threshold but is still tracked.
            if (manager.HasComponent<SpawnTag>(boss)
                || manager.HasComponent<Disabled>(boss)
            )
            {
                Reset(manager, boss);
                return true;
            }

            // Idle gate: all phases used up, the cooldown still running, or health above the next
            // threshold each keep the fight idle. With 1000 max health and nextPhase 1, nothing
            // starts until health is 550 or less.
            if (phase == Phase.None)
            {
                if (nextPhase == Thresholds.Length
                    || now < nextPhaseAt
                    || health.Value > health.MaxHealth.Value * Thresholds[nextPhase]
                )
                {
                    return true;
                }
            }

            // The floor is built lazily, only once a phase is due or running. On failure the
            // warning is logged once and the build is retried on the next tick.
            if (floors.Count == 0
                && !BuildFloor()
            )
            {
                if (!reported)
                {
                    log.LogWarning($"CRISTINA_ARENA_SEM_PISO chefe={boss}");
                }

                reported = true;
                return true;
            }

            // The player snapshot is refreshed before any phase logic, so Start, the Advance
            // methods and Tell see only living players standing in this room.
            ReadPlayers(manager);

            // With nobody in the room a running phase does not advance. Deadlines are absolute
            // times, so a passed deadline fires on the first tick a player is back.
            if (players.Count == 0)
            {
                return true;
            }

            if (phase == Phase.None)
            {
                // A phase only starts while the boss itself stands on the room floor.
                if (!manager.TryGetComponentData(boss, out Translation bossPosition)
                    || !Contains(bossPosition.Value)
                )
                {
                    return true;
                }

                // Phase values start at None = 0, so nextPhase 0 maps to Sermon and 3 maps to
                // Bells.
                Phase next = (Phase)nextPhase + 1;

                // A failed start does not use up the threshold. It is retried about one second
                // later, which overrides the 1.8-second cooldown that Finish may have set.
                if (Start(world, boss, bossPosition.Value, next, now))
                {
                    nextPhase++;
                }
                else
                {
                    nextPhaseAt = now + 1;
                }

                return true;
            }

            switch (phase)
            {
                case Phase.Sermon:
                    if (now >= deadline)
                    {
                        AdvanceSermon(world, boss, now, damageEnabled);
                    }

                    break;
                case Phase.Tithe:
                    AdvanceTithe(manager, boss, health, now);
                    break;
                case Phase.Confession:
                    AdvanceConfession(world, boss, now, damageEnabled);
                    break;
                case Phase.Bells:
                    AdvanceBells(world, boss, now, damageEnabled);
                    break;

            }

            return true;
        }

        /// <summary>
        /// Ends Tithe one of two ways: early, with no heal, as soon as the real relic is broken,
        /// gone or dead; otherwise, once the 6-second deadline passes, by healing the boss.
        /// </summary>
        private void AdvanceTithe(EntityManager manager, Entity boss, Health health, double now)
        {
            // The relic's Health is only checked when it has that component, because && binds
            // tighter than ||.
            if (relicBroken
                || !manager.Exists(actualRelic)
                || manager.TryGetComponentData(actualRelic, out Health relic)
                && (relic.IsDead
                || relic.Value <= 0f)
            )
            {
                Tell(manager, "Relicário destruído. O Dízimo de Sangue foi interrompido.");
                log.LogInfo($"CRISTINA_DIZIMO_INTERROMPIDO chefe={boss}");
                Finish(manager, boss, now);
                return;
            }

            if (now < deadline)
            {
                return;
            }

            // Heals 8% of max health, capped at max. With max 1000, 400 becomes 480 and 950
            // becomes 1000. MaxRecoveryHealth is raised so it is never below the new value.
            health.Value = math.min(health.MaxHealth.Value, health.Value + .08f * health.MaxHealth.Value);
            health.MaxRecoveryHealth = math.max(health.MaxRecoveryHealth, health.Value);
            manager.SetComponentData(boss, health);
            Tell(manager, "O Dízimo de Sangue foi concluído. Cristina recuperou até 8% de vida.");
            log.LogInfo($"CRISTINA_DIZIMO_CURA chefe={boss} vida={health.Value}");
            Finish(manager, boss, now);
        }

        /// <summary>
        /// Breaks the relic when a living player standing in the room finishes casting a weapon or
        /// primary ability aimed at it during Tithe. This only destroys the relic and sets
        /// relicBroken; AdvanceTithe ends the phase on the next Update.
        /// </summary>
        internal void ObserveRelicStrike(World world, AbilityPreCastFinishedEvent cast)
        {
            if (phase != Phase.Tithe
                || relicBroken
            )
            {
                return;
            }

            EntityManager manager = world.EntityManager;

            // Any missing piece drops the event: no player user, no position, off the floor, dead,
            // no input, no ability group, or a slot that maps to no button.
            if (!TristanEncounter.TryReadPlayerUser(manager, cast.Character, out _)
                || !manager.TryGetComponentData(cast.Character, out Translation position)
                || !Contains(position.Value)
                || !manager.TryGetComponentData(cast.Character, out Health health)
                || health.IsDead
                || health.Value <= 0f
                || !manager.TryGetComponentData(cast.Character, out EntityInput input)
                || !manager.TryGetComponentData(cast.AbilityGroup, out AbilityGroupState state)
                || !AbilityHelpers.TryGetButtonInputActionFromGroupSlotIndex(state.SlotIndex, out ButtonInputAction action)
            )
            {
                return;
            }

            // Reach depends on the slot the ability was cast from. Any other slot gets 0 and is
            // ignored.
            float reach = action switch
            {
                ButtonInputAction.Primary => 3.3f,
                ButtonInputAction.Weapon1 or ButtonInputAction.Weapon2 => 5f,
                ButtonInputAction.Weapon4 or ButtonInputAction.Weapon6 => 8f,
                _ => 0f
            };

            if (reach == 0f
                || !AimedAtRelic(position.Value, input.AimPositionPlane, input.AimDirection, relicPoint, reach)
            )
            {
                return;
            }

            relicBroken = true;
            Flash(world, relicPoint);
            TristanSignal.Destroy(manager, actualRelic);
        }

        /// <summary>
        /// Counts a hit when the target is within reach and the aim point lands within 0.7 of it,
        /// or the target sits ahead of the aim ray within 0.68 of the ray. For example, from (0,0)
        /// with target (4,0), reach 5 and aim (10,0.5): along is about 3.99 and the sideways miss
        /// about 0.2, so it hits. The ray runs from the player to the aim point; if the two
        /// coincide AimDirection is used, and if both are zero only the aim-point test can pass.
        /// </summary>
        internal static bool AimedAtRelic(float3 from, float3 aim, float3 direction, float3 target, float reach)
        {
            float2 toTarget = target.xz - from.xz;
            if (math.lengthsq(toTarget) > reach * reach)
            {
                return false;
            }

            float2 aimDirection = math.normalizesafe(aim.xz - from.xz, math.normalizesafe(direction.xz));
            float along = math.dot(toTarget, aimDirection);
            return math.distancesq(aim.xz, target.xz) <= .7f * .7f || (along > 0f && math.lengthsq(toTarget - along * aimDirection) <= .68f * .68f);
        }

        /// <summary>
        /// Sets phase before spawning anything, so if a spawn throws, Finish can undo the partial
        /// setup before the exception is rethrown. It returns false without touching phase only
        /// when Tithe or Bells cannot find three sites.
        /// </summary>
        private bool Start(World world, Entity boss, float3 position, Phase next, double now)
        {
            EntityManager manager = world.EntityManager;

            // Sites are searched nearest the first player in the snapshot.
            if ((next == Phase.Tithe || next == Phase.Bells)
                && !FindSites(world, players[0].Position)
            )
            {
                if (!reported)
                {
                    log.LogWarning($"CRISTINA_ARENA_SEM_TRES_PONTOS chefe={boss} fase={next}");
                }

                reported = true;
                return false;
            }

            phase = next;
            step = 0;

            try
            {
                // The impact sequence is looked up on the first Start where it is still 0, and
                // again on later starts while it stays 0.
                if (impactSequence == 0)
                {
                    PrefabLookupMap lookup = PrefabCollectionSystem.GetPrefabLookupMap(world);
                    if (lookup.GuidToEntityMap.TryGetValue(new PrefabGUID(ImpactPrefab),
                            out Entity sequencer)
                        && manager.HasBuffer<TargetAOESequence>(sequencer)
                    )
                    {
                        DynamicBuffer<TargetAOESequence> buffer = manager.GetBuffer<TargetAOESequence>(sequencer, true);
                        if (buffer.Length > 0)
                        {
                            impactSequence = buffer[0].ImpactSequence.GuidHash;
                        }
                    }
                }

                AngelWave.InterruptNativeCast(world, boss);

                switch (phase)
                {
                    case Phase.Sermon:
                        // The first strike targets the half the first listed player stands in.
                        side = Side(players[0].Position);
                        WarnSermon(world, boss, position, now, 2);
                        Tell(manager, "Sermão Partido! Saia do dourado. Depois do impacto, atravesse para o lado que já recebeu o golpe.");
                        break;
                    case Phase.Tithe:
                        HoldBoss(manager, boss);
                        PlayPrayer(world, boss, position, PrayerPose);
                        // One of the three relics, chosen at random, is vulnerable and becomes
                        // actualRelic. The other two keep their Immortal flag set.
                        int relic = System.Random.Shared.Next(3);
                        for (int i = 0; i < 3; i++)
                        {
                            props.Add(SpawnProp(world, boss, RelicPrefab, sites[i], i == relic, 8));
                        }

                        actualRelic = props[relic];
                        relicPoint = sites[relic];
                        // If any prefab could not be spawned, Finish removes the relics that were
                        // spawned and the phase start counts as failed.
                        if (props.Contains(Entity.Null)
                        )
                        {
                            Finish(manager, boss, now);
                            return false;
                        }
                        // The relic mark is published with an encoded line from the boss to the
                        // real relic, the only one of the three marked this way.
                        visuals.Add(TristanSignal.PublishCristinaMark(world, sites[relic], RelicBeam, default, boss, TristanSignal.EncodeLineOrigin(position, sites[relic])));
                        deadline = now + 6;
                        Tell(manager, "Dízimo de Sangue! Mire e ataque o relicário ligado a Cristina pelo feixe dourado. Tempo: 6 segundos.");
                        break;
                    case Phase.Confession:
                        // Every player in the room at this moment gets a cross that is passed
                        // their character, and only these characters are in marked.
                        foreach (var player in players)
                        {
                            marked.Add(player.Character);
                            ShowCross(world, player.Position, player.Character, false);
                        }
                        deadline = now + 3;
                        Tell(manager, "Confissão Forçada! Leve a cruz para a borda. Ela vai parar de seguir você em 3 segundos.");
                        break;
                    case Phase.Bells:
                        HoldBoss(manager, boss);
                        PlayPrayer(world, boss, position, PrayerPose);
                        foreach (float3 point in sites)
                        {
                            // Bells last 17 seconds, longer than the roughly 2.25 seconds of
                            // markers plus the 12-second ringing window.
                            props.Add(SpawnProp(world, boss, BellPrefab, point, false, 17));
                        }

                        if (props.Contains(Entity.Null)
                        )
                        {
                            Finish(manager, boss, now);
                            return false;
                        }

                        bellsRung = 0;
                        // Setting the deadline to now makes AdvanceBells show the first marker on
                        // the next Update.
                        deadline = now;
                        Tell(manager, "Última Oração! Observe os sinos acendendo. Toque-os passando dentro dos círculos na mesma ordem.");
                        break;
                }
            }
            catch
            {
                Finish(manager, boss, now);
                throw;
            }

            log.LogInfo($"CRISTINA_FASE_INICIO chefe={boss} fase={phase} jogadores={players.Count}");
            return true;
        }

        /// <summary>
        /// Turns the boss toward the middle-index point of the targeted half, plays the sermon
        /// pose, marks every point of that half and arms the strike deadline.
        /// </summary>
        private void WarnSermon(World world, Entity boss, float3 from, double now, double seconds)
        {
            EntityManager manager = world.EntityManager;
            float3 target = halves[side][halves[side].Count / 2];
            quaternion face = quaternion.LookRotationSafe(new float3(target.x - from.x, 0f, target.z - from.z),
                math.up());

            PaladinBeam.Face(manager, boss, face);
            PlayPrayer(world, boss, from, SermonPose);

            foreach (float3 point in halves[side])
            {
                visuals.Add(TristanSignal.PublishCristinaMark(world, point, splitX ? SermonX : SermonZ, default, default));
            }

            deadline = now + seconds;
        }

        /// <summary>
        /// Strikes the marked half: each player on that side loses 28% of max health. After the
        /// first strike the side flips and a second warning is armed 1.8 seconds out; after the
        /// second strike, or if the boss has no Translation, the phase ends.
        /// </summary>
        private void AdvanceSermon(World world, Entity boss, double now, bool applyDamage)
        {
            EntityManager manager = world.EntityManager;
            Clear(manager, visuals);

            foreach (float3 point in halves[side])
            {
                Flash(world, point);
            }

            foreach (var player in players)
            {
                if (Side(player.Position) == side)
                {
                    Hit(manager, boss, player.Character, .28f, applyDamage);
                }
            }

            log.LogInfo($"CRISTINA_SERMAO_GOLPE chefe={boss} golpe={step + 1}");

            if (++step == 2
                || !manager.TryGetComponentData(boss, out Translation position)
            )
            {
                Finish(manager, boss, now);
                return;
            }

            // XOR flips side between 0 and 1.
            side ^= 1;
            WarnSermon(world, boss, position.Value, now, 1.8);
            Tell(manager, "Troque de lado. O próximo golpe já está marcado em dourado.");
        }

        /// <summary>
        /// Draws one cross from two marks; fire selects the burning codes. Start passes the player
        /// as target, while the fixed crosses placed later pass Entity.Null.
        /// </summary>
        private void ShowCross(World world, float3 point, Entity target, bool fire)
        {
            visuals.Add(TristanSignal.PublishCristinaMark(world, point, fire ? FireX : CrossX, target, default));
            visuals.Add(TristanSignal.PublishCristinaMark(world, point, fire ? FireZ : CrossZ, target, default));
        }

        /// <summary>
        /// Three timed stages. Step 0 lets each cross follow its player for 3 seconds. Step 1 fixes
        /// the crosses in place for 2 seconds, then deals 42% damage inside them. Step 2 burns for
        /// 4 seconds, with a 12% tick each second.
        /// </summary>
        private void AdvanceConfession(World world, Entity boss, double now, bool applyDamage)
        {
            EntityManager manager = world.EntityManager;

            if (step == 0 && now >= deadline)
            {
                Clear(manager, visuals);
                foreach (var player in players)
                {
                    // Marked players who have died or left the room are not in the snapshot, so no
                    // cross is dropped for them.
                    if (marked.Contains(player.Character))
                    {
                        crosses.Add(player.Position);
                        ShowCross(world, player.Position, Entity.Null, false);
                    }
                }

                step = 1;
                deadline = now + 2;
                Tell(manager, "As cruzes ficaram no chão! Saiam delas antes da explosão.");
                return;
            }

            if (step == 1 && now >= deadline)
            {
                Clear(manager, visuals);
                DamageCrosses(manager, boss, .42f, applyDamage);
                foreach (float3 point in crosses)
                {
                    ShowCross(world, point, Entity.Null, true);
                    visuals.Add(TristanSignal.Animate(world, Entity.Null, point, quaternion.identity, ConfessionCircle, .55f));
                }

                step = 2;
                fireUntil = now + 4;
                nextFireTick = now + 1;
                return;
            }

            // The end check runs before the burn check. With the burn starting at t, ticks fall at
            // about t+1, t+2 and t+3, and at t+4 the phase ends without a fourth tick.
            if (step == 2 && now >= fireUntil)
            {
                Finish(manager, boss, now);
                return;
            }

            if (step == 2 && now >= nextFireTick)
            {
                DamageCrosses(manager, boss, .12f, applyDamage);
                nextFireTick = now + 1;
            }
        }

        /// <summary>
        /// Each player is damaged at most once per call, even when standing in several overlapping
        /// crosses.
        /// </summary>
        private void DamageCrosses(EntityManager manager, Entity boss, float fraction, bool applyDamage)
        {
            foreach (var player in players)
            {
                foreach (float3 point in crosses)
                {
                    if (InCross(player.Position, point))
                    {
                        Hit(manager, boss, player.Character, fraction, applyDamage);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Plus-shaped test: one horizontal offset up to CrossReach and the other up to half of
        /// CrossWidth, plus a height difference of at most 1.5. An offset of (2.0, 0.3) is inside;
        /// (1, 1) is outside because the smaller offset exceeds 0.425.
        /// </summary>
        internal static bool InCross(float3 point, float3 center)
        {
            float2 delta = math.abs(point.xz - center.xz);
            return math.abs(point.y - center.y) <= 1.5f
                && math.cmax(delta) <= CrossReach
                && math.cmin(delta) <= CrossWidth * .5f;
        }

        /// <summary>
        /// Shows the three bell markers, waits, then opens a 12-second window in which the bells
        /// must be entered in site order. Entering a later bell first, or running out of time,
        /// calls FailBells; the third correct bell ends the phase as a success.
        /// </summary>
        private void AdvanceBells(World world, Entity boss, double now, bool applyDamage)
        {
            EntityManager manager = world.EntityManager;

            // From the start time t, markers appear at about t, t+0.75 and t+1.5, and the window
            // opens at t+2.25.
            if (step < 3)
            {
                if (now < deadline)
                {
                    return;
                }

                visuals.Add(TristanSignal.PublishCristinaMark(world, sites[step], BellMarkers[step],
                    Entity.Null, Entity.Null));
                step++;
                deadline = now + .75;
                return;
            }

            if (step == 3)
            {
                if (now < deadline)
                {
                    return;
                }

                step = 4;
                deadline = now + 12;
                // Players already standing in a bell when the window opens are recorded there, so
                // just standing still does not ring it.
                foreach (var player in players)
                {
                    int bell = BellAt(player.Position);
                    if (bell >= 0)
                    {
                        bellVisitors[player.Character] = bell;
                    }
                }
                Tell(manager, "Toquem os sinos na ordem AZUL, DOURADO, VIOLETA. Tempo: 12 segundos.");
                return;
            }

            if (now >= deadline)
            {
                FailBells(world, boss, "o tempo acabou", now, applyDamage);
                return;
            }

            // completed records any new entry into a bell not yet rung. order records whether
            // anyone entered exactly the expected bell this tick. Entering an already-rung bell is
            // ignored. If one player enters the right bell and another a later one on the same
            // tick, it counts as a single correct ring.
            int completed = -1;
            bool order = false;
            foreach (var player in players)
            {
                int bell = BellAt(player.Position);
                if (bell < 0)
                {
                    bellVisitors.Remove(player.Character);
                    continue;
                }

                // Leaving all circles removes the entry above, so walking out and back in rings
                // the bell again.
                if (!bellVisitors.TryGetValue(player.Character, out int previous) || previous != bell)
                {
                    bellVisitors[player.Character] = bell;
                    if (bell >= bellsRung)
                    {
                        completed = bell;
                        order |= bell == bellsRung;
                    }
                }
            }

            if (completed < 0)
            {
                return;
            }

            if (!order)
            {
                FailBells(world, boss, "um sino foi tocado fora da ordem", now, applyDamage);
                return;
            }

            // The marker for the bell just rung sits at the same index in visuals, because markers
            // were added in site order.
            TristanSignal.Destroy(manager, visuals[bellsRung]);
            if (++bellsRung == 3)
            {
                Tell(manager, "Os três sinos tocaram na ordem certa. A Última Oração foi interrompida.");
                log.LogInfo($"CRISTINA_SINOS_SUCESSO chefe={boss}");
                Finish(manager, boss, now);
                return;
            }

            Tell(manager, bellsRung == 1 ? "Sino 1/3. Agora, o DOURADO." : "Sino 2/3. Agora, o VIOLETA.");
        }

        /// <summary>
        /// Returns the first site whose circle contains the player horizontally, or -1. Height is
        /// not checked here.
        /// </summary>
        private int BellAt(float3 player)
        {
            for (int i = 0; i < sites.Count; i++)
            {
                if (math.distancesq(player.xz, sites[i].xz) <= BellRadius * BellRadius)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Flashes the centre of every floor block, kills each player in the room when damage is
        /// enabled, then ends the phase.
        /// </summary>
        private void FailBells(World world, Entity boss, string reason, double now, bool applyDamage)
        {
            EntityManager manager = world.EntityManager;
            Tell(manager, "Última Oração falhou: " + reason + ". A capela inteira foi atingida.");
            foreach (int2 floor in floors)
            {
                // Block centre: block (2,3) flashes at x 12.5, z 17.5.
                Flash(world, new float3((floor.x + .5f) * TileSize, home.y, (floor.y + .5f) * TileSize));
            }

            if (applyDamage)
            {
                foreach (var player in players)
                {
                    StatChangeUtility.KillEntity(manager, player.Character, boss,
                        world.Time.ElapsedTime, StatChangeReason.Default, true);
                }
            }
            log.LogInfo($"CRISTINA_SINOS_FALHA chefe={boss} motivo={reason}");
            Finish(manager, boss, now);
        }

        private void Flash(World world, float3 point)
        {
            if (impactSequence != 0)
            {
                TristanSignal.Animate(world, Entity.Null, point, quaternion.identity, impactSequence, .65f);
            }
        }

        /// <summary>
        /// Damage is a fraction of the target's own max health, so 0.28 against 1000 max removes
        /// 280. With damage disabled, or when the target has no Health, nothing happens.
        /// </summary>
        private static void Hit(EntityManager manager, Entity boss, Entity player, float fraction, bool enabled)
        {
            if (!enabled
                || !manager.TryGetComponentData(player, out Health health)
            )
            {
                return;
            }

            int flags = StatChangeEvent.CreateDefaultStatChangeFlags() | 262658;
            StatChangeEvent.CreateStatChangeEvent(manager, StatType.Health, player,
                -fraction * health.MaxHealth.Value,
                flags,
                StatChangeReason.Default, boss);
        }

        /// <summary>
        /// Collects this room's floor blocks at home height, divides them across the longer axis
        /// and samples two points per block into halves. Success requires both halves to be
        /// non-empty; otherwise all floor state is cleared so a later tick can retry.
        /// </summary>
        private bool BuildFloor()
        {
            // This local shadows the field; the field is reached through this.floors below.
            IEnumerable floors = allFloors.Invoke(null, new object[] { heart }) as IEnumerable;
            if (floors == null
            )
            {
                return false;
            }

            foreach (object value in floors)
            {
                object owner = floorRoom.GetValue(value);
                if (owner is Entity
                    && (Entity)owner == room)
                {
                    object position = floorPosition.GetValue(value);
                    if (position is float3
                        && math.abs(((float3)position).y - home.y) <= 1.5f
                    )
                    {
                        this.floors.Add(Block((float3)position));
                    }
                }
            }

            if (this.floors.Count == 0)
            {
                return false;
            }

            int2 min = new int2(int.MaxValue);
            int2 max = new int2(int.MinValue);
            foreach (int2 floor in this.floors)
            {
                min = math.min(min, floor);
                max = math.max(max, floor);
            }

            // The split crosses the longer span of blocks, and x wins a tie.
            splitX = max.x - min.x >= max.y - min.y;
            // Takes the world coordinate midway across the block span. For blocks x 2 through 5,
            // (2 + 5 + 1) * 5 / 2 gives 20, halfway between edges 10 and 30.
            splitAt = ((splitX ? min.x + max.x : min.y + max.y) + 1) * TileSize / 2;
            foreach (int2 floor in this.floors)
            {
                for (int cell = 0; cell < 2; cell++)
                {
                    // Places two points per block, a quarter and three quarters along the split
                    // axis and centred on the other. Block (2,3) split on x gives (11.25, 17.5)
                    // and (13.75, 17.5).
                    float local = (cell + .5f) * TileSize / 2;
                    float3 point = new float3(floor.x * TileSize + (splitX ? local : TileSize / 2), home.y,
                        floor.y * TileSize + (splitX ? TileSize / 2 : local));
                    halves[Side(point)].Add(point);
                }
            }

            if (halves[0].Count > 0 && halves[1].Count > 0)
            {
                return true;
            }

            this.floors.Clear();
            halves[0].Clear();
            halves[1].Clear();
            return false;
        }

        /// <summary>
        /// Picks three spots on a chain. Candidates are the 3x3 quarter-offset points of every
        /// floor block where a 1.15-radius circle is free of movement blockers, sorted nearest to
        /// near first. The first triple is taken where first to second and second to third are each
        /// Reachable and first to third is at least 3 apart. These distances keep all three points
        /// distinct, and the bell circles cannot overlap. The search is cubic in the candidate
        /// count, and sites is left empty on failure.
        /// </summary>
        private bool FindSites(World world, float3 near)
        {
            sites.Clear();
            if (!AngelWave.TryGetRoomTiles(world, out TileWorld tiles))
            {
                return false;
            }

            // The line polygon set must be disposed, so the search runs inside try/finally.
            var polygons = TileCollisionHelper.CreateLinePolygon();
            try
            {
                var map = TileCollisionHelper.CreateMapData(polygons, tiles);
                byte level = TileLayerUtility.GetHeightLevel(home.y);
                var candidates = new List<float3>();
                foreach (int2 floor in floors)
                {
                    for (int ix = 1; ix <= 3; ix++)
                    {
                        for (int iz = 1; iz <= 3; iz++)
                        {
                            // Offsets of 1.25, 2.5 and 3.75 inside each block on both axes.
                            float3 point = new float3(floor.x * TileSize + TileSize / 4 * ix, home.y,
                                floor.y * TileSize + TileSize / 4 * iz);
                            if (!TileMapCollisionMath.CheckStaticCircle(ref map, point.xz, level, 1.15f,
                                    MapCollisionFlags.BlockMovement))
                            {
                                candidates.Add(point);
                            }
                        }
                    }
                }
                candidates.Sort((a, b) => math.distancesq(a.xz, near.xz)
                    .CompareTo(math.distancesq(b.xz, near.xz)));
                foreach (float3 first in candidates)
                {
                    foreach (float3 second in candidates)
                    {
                        if (!Reachable(ref map, level, first,
                                second))
                        {
                            continue;
                        }

                        foreach (float3 third in candidates)
                        {
                            if (math.distancesq(first.xz, third.xz) >= 3f * 3f
                                && Reachable(ref map, level, second, third))
                            {
                                sites.Add(first);
                                sites.Add(second);
                                sites.Add(third);
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            finally
            {
                polygons.Dispose();
            }
        }

        /// <summary>
        /// Two points are linked only when 3.2 to 6 units apart and five evenly spaced interior
        /// samples each clear a 0.55-radius circle of movement blockers.
        /// </summary>
        private static bool Reachable(ref TileMapCollisionMath.MapData map, byte level, float3 a, float3 b)
        {
            float distance = math.distance(a.xz, b.xz);
            if (distance < 3.2f || distance > 6f)
            {
                return false;
            }

            for (int i = 1; i < 6; i++)
            {
                if (TileMapCollisionMath.CheckStaticCircle(ref map, math.lerp(a.xz, b.xz, i / 6f), level, .55f,
                        MapCollisionFlags.BlockMovement))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Instantiates a prefab at the point, switches off interaction, the drop table, the castle
        /// heart link and range-based disabling, and destroys it after duration seconds. Its
        /// Immortal flag is set to the opposite of vulnerable. A vulnerable prop gets 200 health
        /// and the boss's category and level. Returns Entity.Null when the prefab is not found; if
        /// a later step throws, the new entity is destroyed before rethrowing.
        /// </summary>
        private static Entity SpawnProp(World world, Entity boss, int guid, float3 point, bool vulnerable, float duration)
        {
            EntityManager manager = world.EntityManager;
            PrefabLookupMap lookupMap = PrefabCollectionSystem.GetPrefabLookupMap(world);
            if (!lookupMap.GuidToEntityMap.TryGetValue(new PrefabGUID(guid), out Entity source))
            {
                return Entity.Null;
            }

            Entity prop = manager.Instantiate(source);
            try
            {
                var position = new Translation { Value = point };
                var rotation = new Rotation { Value = quaternion.identity };
                manager.SetComponentData(prop, position);
                manager.SetComponentData(prop, rotation);

                // TilePosition and both TileBounds corners get the same single cell derived from
                // the point.
                int2 tile = (int2)math.floor(point.xz * 2f) + 6400;
                if (manager.TryGetComponentData(prop, out TilePosition oldPosition))
                {
                    manager.SetComponentData(prop,
                        new TilePosition(tile, point.y, oldPosition.TileRotation));
                }

                if (manager.TryGetComponentData(prop, out TileBounds bounds))
                {
                    bounds.Value = new BoundsMinMax { Min = tile, Max = tile };
                    manager.SetComponentData(prop, bounds);
                }

                if (manager.TryGetComponentData(prop,
                        out StaticTransformCompatible staticPosition))
                {
                    staticPosition.SetNonStaticTransform(position, rotation);
                    manager.SetComponentData(prop, staticPosition);
                }

                manager.RemoveComponent<Disabled>(prop);
                if (manager.TryGetComponentData(prop, out Interactable interactable))
                {
                    interactable.Disabled = true;
                    manager.SetComponentData(prop, interactable);
                }

                if (manager.HasBuffer<InteractAbilityBuffer>(prop))
                {
                    manager.GetBuffer<InteractAbilityBuffer>(prop).Clear();
                }

                manager.RemoveComponent<DropTableBuffer>(prop);
                if (manager.HasComponent<CastleHeartConnection>(prop))
                {
                    manager.SetComponentData(prop, new CastleHeartConnection());
                }

                manager.RemoveComponent<DisableWhenNoPlayersInRange>(prop);
                manager.RemoveComponent<DisabledDueToNoPlayersInRange>(prop);
                if (!manager.HasComponent<Age>(prop))
                {
                    manager.AddComponent<Age>(prop);
                }

                if (!manager.HasComponent<LifeTime>(prop))
                {
                    manager.AddComponent<LifeTime>(prop);
                }

                // Age is zeroed so the lifetime counts from this spawn.
                manager.SetComponentData(prop, new Age());
                manager.SetComponentData(prop, new LifeTime
                {
                    Duration = duration,
                    EndAction = LifeTimeEndAction.Destroy
                });
                if (manager.HasComponent<Immortal>(prop))
                {
                    manager.SetComponentData(prop, new Immortal { IsImmortal = !vulnerable });
                }

                if (manager.HasComponent<Team>(prop)
                    && manager.TryGetComponentData(boss, out Team team)
                )
                {
                    manager.SetComponentData(prop, team);
                }

                if (vulnerable
                    && manager.TryGetComponentData(prop, out Health health)
                )
                {
                    if (manager.TryGetComponentData(boss, out EntityCategory category))
                    {
                        if (manager.HasComponent<EntityCategory>(prop))
                        {
                            manager.SetComponentData(prop, category);
                        }
                        else
                        {
                            manager.AddComponentData(prop, category);
                        }
                    }

                    if (!manager.HasComponent<UnitLevel>(prop)
                        && manager.TryGetComponentData(boss, out UnitLevel level)
                    )
                    {
                        manager.AddComponentData(prop, level);
                    }

                    health.MaxHealth = new ModifiableFloat(200);
                    health.Value = health.MaxRecoveryHealth = 200;
                    manager.SetComponentData(prop, health);
                }

                return prop;
            }
            catch
            {
                TristanSignal.Destroy(manager, prop);
                throw;
            }
        }

        /// <summary>
        /// Saves the boss's move speeds, then zeroes them and any velocity so the boss stays put
        /// while praying. Finish restores the saved speeds.
        /// </summary>
        private void HoldBoss(EntityManager manager, Entity boss)
        {
            if (!manager.TryGetComponentData(boss, out AiMoveSpeeds speeds))
            {
                return;
            }

            originalSpeeds = speeds;
            speeds.Walk = speeds.Run = speeds.Circle = speeds.Return = new ModifiableFloat(0f);
            manager.SetComponentData(boss, speeds);
            if (manager.HasComponent<Velocity>(boss))
            {
                manager.SetComponentData(boss, new Velocity());
            }
        }

        /// <summary>
        /// Destroys the previous pose mark before publishing a new one on the boss, so only one is
        /// kept in prayer.
        /// </summary>
        private void PlayPrayer(World world, Entity boss, float3 from, float presentation)
        {
            TristanSignal.Destroy(world.EntityManager, prayer);
            prayer = TristanSignal.PublishCristinaMark(world, from, presentation, boss, default);
        }

        /// <summary>
        /// Undoes everything a phase creates and returns to idle with a 1.8-second cooldown.
        /// nextPhase, sites and the floor data are kept. Speeds are only written back if the boss
        /// still has AiMoveSpeeds.
        /// </summary>
        private void Finish(EntityManager manager, Entity boss, double now)
        {
            if (originalSpeeds.HasValue)
            {
                AiMoveSpeeds speeds = originalSpeeds.Value;
                if (manager.HasComponent<AiMoveSpeeds>(boss))
                {
                    manager.SetComponentData(boss, speeds);
                }
            }

            originalSpeeds = null;
            Clear(manager, visuals);
            Clear(manager, props);
            TristanSignal.Destroy(manager, prayer);
            prayer = Entity.Null;
            relicBroken = false;
            actualRelic = Entity.Null;
            marked.Clear();
            crosses.Clear();
            bellVisitors.Clear();
            phase = Phase.None;
            nextPhaseAt = now + 1.8;
        }

        /// <summary>
        /// Finish runs with time 0, then nextPhase and the cooldown are cleared, so thresholds are
        /// checked again from Sermon. The floor stays built.
        /// </summary>
        internal void Reset(EntityManager manager, Entity boss)
        {
            Finish(manager, boss, 0);
            nextPhase = 0;
            nextPhaseAt = 0;
        }

        private static void Clear(EntityManager manager, List<Entity> entities)
        {
            foreach (Entity entity in entities)
            {
                TristanSignal.Destroy(manager, entity);
            }

            entities.Clear();
        }

        /// <summary>
        /// Block coordinate containing the point: (12.3, y, -0.4) maps to (2, -1).
        /// </summary>
        private static int2 Block(float3 point)
        {
            return (int2)math.floor(point.xz / TileSize);
        }

        /// <summary>
        /// Before BuildFloor succeeds, floors is empty and every point is outside.
        /// </summary>
        private bool Contains(float3 point)
        {
            return math.all(math.isfinite(point))
                && math.abs(point.y - home.y) <= 1.5f
                && floors.Contains(Block(point));
        }

        /// <summary>
        /// With an x split at 20, x 19.9 is side 0 and x 20 is side 1.
        /// </summary>
        private int Side(float3 point)
        {
            return (splitX ? point.x : point.z) < splitAt ? 0 : 1;
        }

        /// <summary>
        /// Rebuilds the snapshot from every player character with Health and Translation that is
        /// alive, on this room's floor and linked to a user. The query and the entity array are
        /// disposed even if a read throws.
        /// </summary>
        private void ReadPlayers(EntityManager manager)
        {
            players.Clear();
            EntityQuery query = manager.CreateEntityQuery(
                ComponentType.ReadOnly<PlayerCharacter>(),
                ComponentType.ReadOnly<Health>(),
                ComponentType.ReadOnly<Translation>()
            );

            try
            {
                NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
                try
                {
                    foreach (Entity character in entities)
                    {
                        float3 position = manager.GetComponentData<Translation>(character).Value;
                        Health health = manager.GetComponentData<Health>(character);
                        if (!health.IsDead
                            && health.Value > 0
                            && !manager.HasComponent<Dead>(character)
                            && Contains(position)
                            && TristanEncounter.TryReadPlayerUser(manager, character, out Entity user)
                        )
                        {
                            players.Add((character, user, position));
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
                query.Dispose();
            }
        }

        /// <summary>
        /// Sends the message to every connected user in the current snapshot.
        /// </summary>
        private void Tell(EntityManager manager, string message)
        {
            foreach (var player in players)
            {
                if (manager.TryGetComponentData(player.User, out User user)
                    && user.IsConnected)
                {
                    FixedString512Bytes text = new FixedString512Bytes(message);
                    ServerChatUtils.SendSystemMessageToClient(manager, user, ref text);
                }
            }
        }
    }
}
