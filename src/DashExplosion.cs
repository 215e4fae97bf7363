/*
 * Runs timed domes centred where a wolf's dash ends. Trigger publishes a networked sequence marker
 * and tracks the dome, and each Update call advances every tracked dome by server time. Once its
 * expansion time has passed, a dome impacts once, optionally damaging nearby connected, living
 * players by a percentage of their max health. After the hold time the dome is removed together
 * with its marker. Dome timing and radius are packed into the marker's Rotation and LifeTime
 * through DomeProtocol.
 */
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace WolfDashMechanic;

internal sealed class DashExplosion(ManualLogSource log, int damagePercent, DomeSettings settings, bool damageEnabled)
{
    private readonly ManualLogSource _log = log;
    private readonly int _percent = damagePercent;
    private DomeSettings _settings = settings;
    private bool _damageEnabled = damageEnabled;
    /// <summary>
    /// Domes in progress. Loops over it walk backward so that removing by index never shifts an
    /// entry not yet visited.
    /// </summary>
    private readonly List<ActiveDome> _active = [];

    internal bool HasActive => _active.Count is not 0;
    internal void Clear() => _active.Clear();

    /// <summary>
    /// Drops only this wolf's domes, destroying each one's marker, and leaves other wolves' domes
    /// running.
    /// </summary>
    internal void ResetAttempt(World world, Entity wolf)
    {
        for (var index = _active.Count - 1; index >= 0; index--)
            if (_active[index].Wolf == wolf)
                Remove(world, index);
    }

    internal bool Trigger(World world, Entity wolf, float3 center, Entity dash)
    {
        // The start is stamped 0.1 seconds ahead of server time. The same value is encoded into
        // the marker and stored, so expansion and hold are measured from it.
        var now = ReadTime(world) + 0.1;
        var marker = CreateDomeMarker(world, center, _settings, now);

        // If no marker could be published, the dome is not tracked and the caller gets false.
        if (marker == Entity.Null)
            return false;

        _active.Add(new(wolf, dash, marker, center, _settings, now));
        _log.LogInfo($"DOMO_INICIO dash={dash} centro=({center.x:F2},{center.y:F2},{center.z:F2}) raio={_settings.Radius} expansão={_settings.Expansion} permanência={_settings.Hold} t={now:F3} marcador={marker}");

        return true;
    }

    internal void Update(World world)
    {
        if (_active.Count is 0)
            return;

        var now = ReadTime(world);
        var manager = world.EntityManager;

        for (var index = _active.Count - 1; index >= 0; index--)
        {
            var item = _active[index];
            // Can be negative for up to 0.1 seconds right after Trigger because of the start
            // offset.
            var elapsed = now - item.Start;

            // A missing or dead wolf ends its dome at once, with no impact.
            if (!manager.Exists(item.Wolf) || !manager.TryGetComponentData<Health>(item.Wolf, out var health) || health.IsDead || health.Value <= 0f)
            {
                Remove(world, index);
                continue;
            }

            // Fires once per dome. With Expansion 1.5 and Hold 2, damage lands at elapsed ≥ 1.5
            // and removal at ≥ 3.5. A late Update can do both in the same pass.
            if (!item.Impacted && elapsed >= item.Settings.Expansion)
            {
                item.Impacted = true;
                // With damage disabled, the impact is still logged, with 0 players.
                var victims = _damageEnabled ? ApplyDamage(world, item.Wolf, item.Center, item.Settings.Radius) : 0;
                _log.LogInfo($"DOMO_IMPACTO dash={item.Dash} raio={item.Settings.Radius} t={now:F3} decorrido={elapsed:F3} dano_ativo={_damageEnabled} jogadores_na_area={victims}");
            }

            if (item.Impacted && elapsed >= item.Settings.Expansion + item.Settings.Hold)
            {
                Remove(world, index);
                // item is a local reference, so it stays readable after the list entry is removed.
                _log.LogInfo($"DOMO_FIM dash={item.Dash} t={now:F3} decorrido={elapsed:F3}");
            }
        }
    }

    private void Remove(World world, int index)
    {
        var marker = _active[index].Marker;
        _active.RemoveAt(index);

        // The marker may already be gone, so destruction is requested only while it still exists.
        if (world.EntityManager.Exists(marker))
            DestroyUtility.CreateDestroyEvent(world.EntityManager, marker, DestroyReason.Default + 1, DestroyDebugReason.None);
    }

    private static double ReadTime(World world)
    {
        // A fresh query per call, disposed even if reading the clock throws.
        var query = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ServerTime>());

        try { return DomeProtocol.ReadClock(world, query); }
        finally { query.Dispose(); }
    }

    private Entity CreateDomeMarker(World world, float3 center, DomeSettings settings, double start)
    {
        var manager = world.EntityManager;
        var marker = Entity.Null;

        try
        {
            var mapper = world.GetExistingSystemManaged<ServerScriptMapper>();
            if (mapper is null) return Entity.Null;
            var sequence = mapper.GetServerGameManager()._NetworkedSequence;
            if (sequence == Entity.Null || !manager.Exists(sequence)) return Entity.Null;
            // Copies the game's networked sequence entity, then overwrites its sequence, position
            // and timing data.
            marker = manager.Instantiate(sequence);

            var data = manager.GetComponentData<SpawnSequenceForEntity>(marker);
            data.SequenceGuid = new(DomeProtocol.ElectricDomeSequence);
            data.Scale = 0f;
            data.PlayOnSelf = true;
            manager.SetComponentData(marker, data);
            manager.SetComponentData(marker, new Translation { Value = center });
            // Rotation and LifeTime.Duration hold values encoded by DomeProtocol, not a real
            // orientation or lifetime.
            manager.SetComponentData(marker, new Rotation { Value = DomeProtocol.EncodeTiming(settings, start) });
            manager.SetComponentData(marker, new LifeTime
            {
                Duration = DomeProtocol.EncodeRadius(settings.Radius),
                EndAction = LifeTimeEndAction.Destroy
            });

            return marker;
        }
        catch (Exception exception)
        {
            // A partly built marker is destroyed so a failed publish leaves nothing behind.
            if (marker != Entity.Null && manager.Exists(marker))
                DestroyUtility.CreateDestroyEvent(manager, marker, DestroyReason.Default, DestroyDebugReason.None);
            _log.LogWarning($"Falha ao publicar o domo: {exception.Message}");
            return Entity.Null;
        }
    }

    private int ApplyDamage(World world, Entity wolf, float3 center, float radius)
    {
        var manager = world.EntityManager;
        // Damage is attributed to the wolf, or to no source once it no longer exists.
        var source = manager.Exists(wolf) ? wolf : Entity.Null;
        var damaged = 0;
        var query = manager.CreateEntityQuery(ComponentType.ReadOnly<PlayerCharacter>(), ComponentType.ReadOnly<Health>(), ComponentType.ReadOnly<Translation>());

        try
        {
            var candidates = query.ToEntityArray(Allocator.Temp);

            try
            {
                for (var index = 0; index < candidates.Length; index++)
                {
                    var entity = candidates[index];
                    var position = manager.GetComponentData<Translation>(entity).Value;

                    // Uses 3D squared distance plus a height band: radius 4 skips players with
                    // distancesq above 16, or more than 2.5 units above or below the centre.
                    if (math.distancesq(center, position) > radius * radius || math.abs(position.y - center.y) is > 2.5f)
                        continue;

                    var health = manager.GetComponentData<Health>(entity);
                    var user = manager.GetComponentData<PlayerCharacter>(entity).UserEntity;

                    // Skips dead players and those whose user entity is missing or disconnected.
                    if (health.IsDead || health.Value <= 0f || user == Entity.Null || !manager.Exists(user) || !manager.TryGetComponentData<User>(user, out var data) || !data.IsConnected)
                        continue;

                    // With _percent 25 and MaxHealth 800, this deals 200, applied as a negative
                    // health change that also breaks concentration.
                    var amount = health.MaxHealth.Value * (_percent / 100f);
                    var flags = StatChangeEvent.CreateDefaultStatChangeFlags() | (int)StatChangeFlag.BreakConcentration;
                    StatChangeEvent.CreateStatChangeEvent(manager, StatType.Health, entity, -amount, flags, StatChangeReason.Damage, source);
                    damaged++;
                }
            }
            finally { candidates.Dispose(); }

            return damaged;
        }
        finally { query.Dispose(); }
    }

    /// <summary>
    /// A class, so setting Impacted on the instance read in Update changes the tracked entry
    /// itself.
    /// </summary>
    private sealed record ActiveDome(Entity Wolf, Entity Dash, Entity Marker, float3 Center, DomeSettings Settings, double Start)
    {
        internal bool Impacted;
    }
}
