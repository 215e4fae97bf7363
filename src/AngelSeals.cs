/*
 * Runs a repeating boss mechanic in up to three rounds. Rounds start once the boss is at or below
 * 80% health and stop for good at 65%. NeedsUpdate decides whether any work is due. TryStart picks
 * one seal site per player and spawns warning markers. Update judges the outcome once the
 * telegraph time runs out. The markers, sites, deadline and round count carry state between these
 * calls. Cancel clears the markers and the deadline, which is what makes IsActive false.
 * ResetAttempt puts the whole series back to its starting state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Pathfinding;
using ProjectM.Shared;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace WolfDashMechanic;

internal sealed class AngelSeals(ManualLogSource log)
{
    /// <summary>
    /// Fractions of max health. At max 1000, rounds may start at 800 or below, and the series ends
    /// at 650 or below.
    /// </summary>
    private const float HealthThreshold = 0.80F;
    private const float EndHealthThreshold = 0.65F;
    /// <summary>
    /// Seconds from one round's start to the earliest next start. With the 10 s group telegraph,
    /// the next round can begin as soon as the previous one is judged.
    /// </summary>
    private const double RepeatInterval = 10;
    private const int RoundCount = 3;

    /// <summary>
    /// Serves as both the capture radius for a player and the clearance a site needs from blocking
    /// tiles.
    /// </summary>
    private const float Radius = 1.5F;
    /// <summary>
    /// Greater than twice Radius (3.2 &gt; 3), so no single player can stand inside two seals at
    /// once.
    /// </summary>
    private const float MinSpacing = 3.2F;
    private const float SoloTime = 8F;
    private const float GroupTime = 10F;

    /// <summary>
    /// Parallel to sites, so markers[i] stands at sites[i]. Cancel empties it, but sites is kept so
    /// the next selection can penalise repeated spots.
    /// </summary>
    private Entity[] markers = [];
    private float3[] sites = [];
    private Entity warningPrefab;
    private quaternion facing;
    /// <summary>
    /// Zero means no round is running. Cancel resets it to zero.
    /// </summary>
    private double deadline;
    private double nextRoundAt;
    private bool finished;
    private int completedRounds;

    internal AngelRoomWipe Wipe { get; } = new();
    internal bool IsActive => deadline != 0;
    internal bool Finished => finished;
    /// <summary>
    /// True during a round, and between rounds once at least one round has succeeded and the series
    /// is not over.
    /// </summary>
    internal bool InSeries => IsActive || (!finished && completedRounds > 0);
    internal bool ReadyForRound(double now)
        => !finished && !IsActive && now >= nextRoundAt;

    /// <summary>
    /// Returns false without changing state if the boss has no Health, is dead or has no max
    /// health. Crossing the end threshold cancels any running round and closes the series.
    /// </summary>
    internal bool NeedsUpdate(EntityManager manager, Entity boss, double now)
    {
        if (finished || !manager.TryGetComponentData(boss, out Health health)
            || health.Value <= 0 || health.MaxHealth.Value <= 0)
        {
            return false;
        }
        if (health.Value <= EndHealthThreshold * health.MaxHealth.Value)
        {
            Cancel(manager);
            finished = true;
            log.LogInfo($"ANJO_SELOS_ENCERRADOS chefe={boss} vida={health.Value}/{health.MaxHealth.Value}");
            return false;
        }
        return IsActive || (ReadyForRound(now)
            && health.Value <= HealthThreshold * health.MaxHealth.Value);
    }

    /// <summary>
    /// Does nothing when there are no players. A missing prefab or too little free room ends the
    /// series permanently and tells the players why.
    /// </summary>
    internal void TryStart(World world, float3[][] rows, quaternion rotation,
        List<(Entity target, float3 position)> players, double now)
    {
        if (players.Count == 0)
        {
            return;
        }
        var manager = world.EntityManager;
        var map = PrefabCollectionSystem.GetPrefabLookupMap(world);
        // The current sites are passed in as the previous round's spots, which lowers their chance
        // of being picked again.
        if (!map.GuidToEntityMap.TryGetValue(new PrefabGUID(AngelWave.SpearPrefab), out warningPrefab)
            || !TryFindSites(world, rows, players.Count, sites, out var selectedSites))
        {
            log.LogWarning($"ANJO_SELOS_SEM_ESPACO jogadores={players.Count}");
            TellPlayers(manager, players,
                "Selos da Luz indisponíveis. A sala não tem espaço livre para todos os selos.");
            finished = true;
            return;
        }
        sites = selectedSites;
        facing = rotation;
        var telegraph = players.Count == 1 ? SoloTime : GroupTime;
        markers = new Entity[sites.Length];
        try
        {
            for (var i = 0; i < sites.Length; i++)
            {
                markers[i] = manager.Instantiate(warningPrefab);
                // The marker lives one second past the deadline, so Update can still find it when
                // it checks the result.
                AngelWave.PrepareWarning(manager, markers[i], sites[i], facing, telegraph + 1);
            }
            deadline = now + telegraph;
            nextRoundAt = now + RepeatInterval;
            TellPlayers(manager, players, players.Count == 1
                ? $"Selos da Luz {completedRounds + 1}/{RoundCount}! Fique dentro do selo ao fim de 8 segundos."
                : $"Selos da Luz {completedRounds + 1}/{RoundCount}! {sites.Length} selos, um jogador por selo. Fiquem neles até o fim dos 10 segundos.");
            log.LogInfo($"ANJO_SELOS_INICIO rodada={completedRounds + 1}/{RoundCount} jogadores={players.Count} selos={sites.Length}");
        }
        catch
        {
            // If spawning fails partway, the markers already created are destroyed and the series
            // is closed before the exception continues upward.
            Cancel(manager);
            finished = true;
            throw;
        }
    }

    /// <summary>
    /// Acts only once the deadline has passed. A marker that is gone or still carries SpawnTag
    /// aborts the series without any wipe.
    /// </summary>
    internal void Update(World world, Entity boss,
        List<(Entity target, float3 position)> players, double now)
    {
        if (now < deadline)
        {
            return;
        }
        var manager = world.EntityManager;
        foreach (var marker in markers)
        {
            if (!manager.Exists(marker) || manager.HasComponent<SpawnTag>(marker))
            {
                Cancel(manager);
                finished = true;
                log.LogWarning("ANJO_SELOS_AVISO_PERDIDO");
                return;
            }
        }
        var occupied = 0;
        foreach (var site in sites)
        {
            if (IsOccupied(site, players))
            {
                occupied++;
            }
        }
        // Cleared before the outcome is applied, so IsActive is already false when the next
        // ReadyForRound check runs.
        Cancel(manager);
        // The site count equals the player count at start. So a player joining or leaving
        // mid-round fails the round even if every seal is occupied.
        if (occupied == sites.Length && players.Count == sites.Length)
        {
            completedRounds++;
            // The third success sets finished. Earlier successes leave the series open for the
            // next round.
            finished = completedRounds == RoundCount;
            TellPlayers(manager, players, "Selos da Luz ativados. O ataque foi contido.");
        }
        else
        {
            finished = true;
            if (players.Count > 0)
            {
                TellPlayers(manager, players, "Selos da Luz falharam! A sala inteira foi atingida.");
                StartWipe(manager, boss, players, now);
            }
        }
        log.LogInfo($"ANJO_SELOS_FIM chefe={boss} ocupados={occupied}/{sites.Length} jogadores={players.Count} atingidos={Wipe.PendingCount}");
    }

    /// <summary>
    /// A player counts if within 1 unit vertically and within Radius horizontally. For example, an
    /// offset of (1, 0, 1) gives a squared distance of 2 ≤ 2.25, so it is occupied.
    /// </summary>
    private static bool IsOccupied(float3 center, List<(Entity target, float3 position)> players)
    {
        foreach (var player in players)
        {
            var position = player.position;
            if (math.abs(position.y - center.y) <= 1F
                && math.distancesq(position.xz, center.xz) <= Radius * Radius)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The 0.25 s markers are not stored in markers, so Cancel never removes them and they simply
    /// expire.
    /// </summary>
    private void StartWipe(EntityManager manager, Entity boss,
        List<(Entity target, float3 position)> players, double now)
    {
        Wipe.Trigger(manager, boss, players, now);
        foreach (var site in sites)
        {
            var marker = manager.Instantiate(warningPrefab);
            AngelWave.PrepareWarning(manager, marker, site, facing, 0.25F);
        }
    }

    /// <summary>
    /// First, keeps only candidates whose Radius circle is clear of tiles that block pathfinding.
    /// Then picks count sites greedily, farthest-point style. The first pick is random. Each later
    /// pick maximises the squared distance to the nearest site already chosen, times a random
    /// factor from 0.75 to 1.
    /// </summary>
    private static bool TryFindSites(World world, float3[][] rows, int count,
        float3[] previous, out float3[] result)
    {
        result = [];
        if (!AngelWave.TryGetRoomTiles(world, out var tiles))
        {
            return false;
        }
        var eligible = new List<float3>();
        var polygons = TileCollisionHelper.CreateLinePolygon();
        try
        {
            var map = TileCollisionHelper.CreateMapData(polygons, tiles);
            foreach (var row in rows)
            {
                foreach (var center in row)
                {
                    if (!TileMapCollisionMath.CheckStaticCircle(ref map, center.xz,
                        TileLayerUtility.GetHeightLevel(center.y), Radius,
                        MapCollisionFlags.BlocksPathFinding))
                    {
                        eligible.Add(center);
                    }
                }
            }
        }
        finally
        {
            // The polygon buffer is released even if building the map or a collision check throws.
            polygons.Dispose();
        }
        if (eligible.Count < count)
        {
            return false;
        }
        var selected = new float3[count];
        for (var i = 0; i < count; i++)
        {
            var best = float.NegativeInfinity;
            var bestIndex = -1;
            for (var candidateIndex = 0; candidateIndex < eligible.Count; candidateIndex++)
            {
                var candidate = eligible[candidateIndex];
                var candidateXz = candidate.xz;
                var nearest = float.PositiveInfinity;
                for (var j = 0; j < i; j++)
                {
                    nearest = math.min(nearest, math.distancesq(candidateXz, selected[j].xz));
                }
                // Candidates closer than MinSpacing to any chosen site are skipped, which can
                // leave no option and make the selection fail.
                if (i > 0 && nearest < MinSpacing * MinSpacing)
                {
                    continue;
                }
                var repeated = false;
                foreach (var site in previous)
                {
                    // A squared distance under 0.01 means within 0.1 units of a site from the last
                    // round.
                    repeated |= math.distancesq(candidateXz, site.xz) < 0.01F;
                }
                var score = (i == 0 ? 1F : nearest)
                    * (0.75F + 0.25F * System.Random.Shared.NextSingle());
                if (repeated)
                {
                    // For example, a nearest squared distance of 16 with factor 0.9 scores 14.4,
                    // and only 1.44 if the spot repeats.
                    score *= 0.10F;
                }
                if (score > best)
                {
                    bestIndex = candidateIndex;
                    best = score;
                }
            }
            if (bestIndex < 0)
            {
                return false;
            }
            selected[i] = eligible[bestIndex];
            // Removing the pick stops the same candidate from being chosen twice.
            eligible.RemoveAt(bestIndex);
        }
        result = selected;
        return true;
    }

    /// <summary>
    /// Entities without PlayerCharacter, or whose user entity lacks User, are skipped silently.
    /// </summary>
    internal static void TellPlayers(EntityManager manager,
        List<(Entity target, float3 position)> players, string message)
    {
        FixedString512Bytes text = message;
        foreach (var (target, _) in players)
        {
            if (manager.TryGetComponentData(target, out PlayerCharacter character)
                && manager.TryGetComponentData(character.UserEntity, out ProjectM.Network.User user))
            {
                ServerChatUtils.SendSystemMessageToClient(manager, user, ref text);
            }
        }
    }

    /// <summary>
    /// Clearing sites removes the repeat penalty, and a nextRoundAt of zero allows a round
    /// immediately.
    /// </summary>
    internal void ResetAttempt(EntityManager manager)
    {
        Cancel(manager);
        sites = [];
        completedRounds = 0;
        nextRoundAt = 0;
        finished = false;
    }

    /// <summary>
    /// Destroys only the markers that still exist. It leaves finished, sites and completedRounds
    /// unchanged.
    /// </summary>
    internal void Cancel(EntityManager manager)
    {
        foreach (var marker in markers)
        {
            if (manager.Exists(marker))
            {
                DestroyUtility.CreateDestroyEvent(manager, marker,
                    DestroyReason.Default, DestroyDebugReason.None);
            }
        }
        markers = [];
        deadline = 0;
    }
}
