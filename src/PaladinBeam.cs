/*
 * Runs a timed beam attack for registered NPCs, which are grouped by tag, and is driven by
 * repeated Update calls. Each pass first advances every group's active cast. It then lets an idle,
 * living member in its room start a new cast aimed at a connected living player within reach. A
 * cast has two phases. The windup roots and turns the caster and lays warning marks along the
 * lane. The firing phase starts when the channel buff is spawned at the stored start and rotation.
 * Finish restores the caster's speeds and destroys marks and beam, and dead or missing members are
 * pruned after each pass.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ProjectM;
using ProjectM.Shared;
using ProjectM.Sequencer;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using Unity.Entities;
using Unity.Transforms;
using Unity.Collections;

namespace WolfDashMechanic;

internal sealed class PaladinBeam(ManualLogSource log)
{
    internal const int Prefab = 1728773109;
    private static readonly PrefabGUID Channel = new(-875312828);
    internal static readonly SequenceGUID Warning = new(-883663849);
    /// <summary>
    /// TryAim compares squared flat distance against 289, which is Length squared.
    /// </summary>
    private const float Windup = 1.5f, Length = 17f, Duration = 4f;
    /// <summary>
    /// The cooldown runs from the start of the warning, not from firing. With Windup 1.5 and
    /// Duration 4, a new warning may start 16 seconds after the previous one began.
    /// </summary>
    private const double Cooldown = 16;

    /// <summary>
    /// Heart, Room and the two reflected members are only used by InRoom to test whether an entity
    /// stands in this member's room.
    /// </summary>
    private sealed record Member(string Group, Entity Heart, Entity Room,
        MethodInfo FloorAt, PropertyInfo FloorRoom);
    /// <summary>
    /// All members sharing a tag share one Active cast and one Next time, so at most one of them
    /// casts at a time. Count tracks registered members so the group can be dropped when it reaches
    /// zero.
    /// </summary>
    private sealed class Group { internal Cast Active; internal double Next; internal int Count; }
    /// <summary>
    /// Speeds keeps the caster's original move speeds for Finish to restore. Beam stays Entity.Null
    /// during the windup, which is how Update tells the two phases apart.
    /// </summary>
    private sealed record Cast(Entity Caster, Entity Target, float3 Start, quaternion Rotation, double Due,
        AiMoveSpeeds Speeds, Entity[] Warnings) { internal Entity Beam; }
    private readonly Dictionary<Entity, Member> members = [];
    /// <summary>
    /// Ordinal comparison makes tags match exactly, character for character.
    /// </summary>
    private readonly Dictionary<string, Group> groups = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Entities to prune are collected here and removed after the loop, because removing from
    /// members while enumerating it would throw.
    /// </summary>
    private readonly List<Entity> expired = [];
    /// <summary>
    /// Filled at most once per Update, and only when some member needs a fallback target.
    /// </summary>
    private readonly List<Entity> players = [];

    internal bool HasMembers => members.Count > 0;

    internal void Register(Entity entity, string tag, Entity heart, Entity room,
        MethodInfo floorAt, PropertyInfo floorRoom)
    {
        // A second registration of the same entity is ignored, so Count is not raised twice and
        // the first tag and room data stay.
        if (!members.TryAdd(entity, new(tag, heart, room, floorAt, floorRoom))) return;
        if (!groups.TryGetValue(tag, out Group group)) groups.Add(tag, group = new());
        group.Count++;
        log.LogInfo($"PALADINO_RAIO_REGISTRADO grupo={tag} npc={entity}");
    }

    internal void Clear()
    {
        members.Clear(); groups.Clear(); expired.Clear(); players.Clear();
    }

    internal void Update(World world, double now)
    {
        if (!HasMembers) return;
        EntityManager manager = world.EntityManager;
        ServerScriptMapper mapper = world.GetExistingSystemManaged<ServerScriptMapper>();
        // Without the script mapper no game manager is available, so nothing advances this pass.
        if (mapper == null) return;
        ServerGameManager game = mapper.GetServerGameManager();

        foreach (Group group in groups.Values)
        {
            Cast active = group.Active;
            if (active == null) continue;
            // The firing phase ends when the caster dies, the beam entity disappears, or Duration
            // passes after Due. For example, Due 10 ends the cast at 14.
            if (!Alive(manager, active.Caster) || (active.Beam != Entity.Null &&
                (!manager.Exists(active.Beam) || now >= active.Due + Duration)))
                Finish(manager, group);
            else if (active.Beam == Entity.Null)
            {
                Member member = members[active.Caster];
                // During the windup the cast is abandoned if the target stops being a connected
                // living player, or if either target or caster leaves the member's room.
                if (!AlivePlayer(manager, active.Target) || !InRoom(manager, member, active.Target) ||
                    !InRoom(manager, member, active.Caster)) Finish(manager, group);
                else
                {
                    // Facing is reapplied every tick so the caster stays on the lane the warnings
                    // marked.
                    Face(manager, active.Caster, active.Rotation);
                    if (now >= active.Due)
                    {
                        game.InterruptCast(active.Caster);
                        // If spawning throws, the cast is finished first so the caster's speeds
                        // are restored, then the exception is passed on.
                        try { active.Beam = BeginChannel(manager, game, active.Caster, active.Start, active.Rotation); }
                        catch { Finish(manager, group); throw; }
                        if (active.Beam == Entity.Null) Finish(manager, group);
                        else log.LogInfo($"PALADINO_RAIO_DISPARO npc={active.Caster} raio={active.Beam} origem={active.Start}");
                    }
                }
            }
        }

        expired.Clear();
        bool hasPlayers = false;
        foreach ((Entity entity, Member member) in members)
        {
            if (!manager.Exists(entity)) { expired.Add(entity); continue; }
            // Members still spawning are kept but not considered for casting yet.
            if (manager.HasComponent<SpawnTag>(entity)) continue;
            if (manager.TryGetComponentData(entity, out Health health) && health.IsDead)
            {
                expired.Add(entity);
                continue;
            }

            Group group = groups[member.Group];
            if (group.Active != null || now < group.Next || !Alive(manager, entity) ||
                !manager.TryGetComponentData(entity, out AiMoveSpeeds speeds) ||
                !manager.TryGetComponentData(entity, out Translation translation) ||
                !InRoom(manager, member, entity)) continue;

            float3 origin = translation.Value;
            // The current aggro target is preferred. Only when it cannot be aimed at does the
            // nearest valid player from the cached list get used.
            Entity target = manager.TryGetComponentData(entity, out AggroConsumer aggro)
                ? aggro.AggroTarget.GetEntityOnServer() : Entity.Null;
            if (!TryAim(manager, member, origin, target, out float3 aim))
            {
                if (!hasPlayers) { ReadPlayers(manager); hasPlayers = true; }
                target = FindPlayer(manager, member, origin, out aim);
            }
            if (target == Entity.Null) continue;
            quaternion rotation = manager.GetComponentData<Rotation>(entity).Value;
            // An aim shorter than 0.1 (squared length under 0.01) keeps the current rotation
            // instead of building a look rotation from a near-zero vector.
            quaternion next = math.lengthsq(aim) < 0.01f ? rotation
                : quaternion.LookRotationSafe(aim, new float3(0, 1, 0));
            Entity[] warnings = MarkLane(manager, game, origin, next);
            // A null result means no networked sequence prefab exists, so no cast starts and the
            // cooldown is not set.
            if (warnings == null) continue;
            group.Active = new Cast(entity, target, origin, next, now + Windup, speeds, warnings);
            group.Next = now + Cooldown;
            game.InterruptCast(entity);
            // All four speeds are zeroed to root the caster during the cast. The originals live in
            // the Cast for Finish.
            speeds.Walk = speeds.Run = speeds.Circle = speeds.Return = new ModifiableFloat(0);
            manager.SetComponentData(entity, speeds);
            Face(manager, entity, next);
            log.LogInfo($"PALADINO_RAIO_AVISO grupo={member.Group} npc={entity} origem={origin}");
        }
        foreach (Entity entity in expired)
        {
            string groupName = members[entity].Group;
            members.Remove(entity);
            Group group = groups[groupName];
            // A group is removed once its last member is pruned.
            if (--group.Count == 0) groups.Remove(groupName);
        }
    }

    /// <summary>
    /// Rebuilds the players list from a query of player characters that have a position, keeping
    /// only connected living ones. The array and the query are disposed even if reading fails.
    /// </summary>
    private void ReadPlayers(EntityManager manager)
    {
        players.Clear();
        EntityQuery query = manager.CreateEntityQuery(
            ComponentType.ReadOnly<PlayerCharacter>(), ComponentType.ReadOnly<Translation>());
        try
        {
            NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (Entity player in entities)
                    if (AlivePlayer(manager, player)) players.Add(player);
            }
            finally { entities.Dispose(); }
        }
        finally { query.Dispose(); }
    }

    /// <summary>
    /// Picks the cached player with the smallest squared flat distance that TryAim accepts. The
    /// strict comparison keeps the earlier player on ties, and Entity.Null with a default aim is
    /// returned when none qualifies.
    /// </summary>
    private Entity FindPlayer(EntityManager manager, Member member,
        float3 origin, out float3 aim)
    {
        Entity target = Entity.Null;
        aim = default;
        float range = float.PositiveInfinity;
        foreach (Entity player in players)
        {
            if (!TryAim(manager, member, origin, player, out float3 candidate)) continue;
            float candidateRange = math.lengthsq(candidate);
            if (candidateRange >= range) continue;
            range = candidateRange; target = player; aim = candidate;
        }
        return target;
    }

    private static bool TryAim(EntityManager manager, Member member, float3 origin,
        Entity target, out float3 aim)
    {
        aim = default;
        if (!AlivePlayer(manager, target) || !manager.TryGetComponentData(target, out Translation position))
            return false;
        // Height is dropped so only horizontal distance counts. For example, an offset of (12, 5,
        // 9) becomes (12, 0, 9) with squared length 225, which is within 289.
        aim = position.Value - origin; aim.y = 0;
        return math.lengthsq(aim) <= 289f && InRoom(manager, member, target);
    }

    /// <summary>
    /// Lays seven warning sequences along the lane at distances 1.25 + i * 2.5, which is 1.25 up to
    /// 16.25. Each mark lives Windup seconds, so the marks expire when the beam fires. If creation
    /// fails, the marks already made are destroyed; unfilled slots are still Null, and Destroy
    /// skips them.
    /// </summary>
    private static Entity[] MarkLane(EntityManager manager, ServerGameManager game,
        float3 start, quaternion rotation)
    {
        if (!manager.Exists(game._NetworkedSequence)) return null;
        Entity[] warnings = new Entity[7];
        try
        {
            for (int i = 0; i < warnings.Length; i++)
            {
                Entity mark = manager.Instantiate(game._NetworkedSequence);
                warnings[i] = mark;
                manager.SetComponentData(mark, new SpawnSequenceForEntity { SequenceGuid = Warning, PlayOnSelf = true, Scale = 0.65f });
                manager.SetComponentData(mark, new Translation { Value = start + math.mul(rotation, new float3(0, 0, 1.25f + i * 2.5f)) });
                manager.SetComponentData(mark, new Rotation { Value = quaternion.identity });
                manager.SetComponentData(mark, new LifeTime { Duration = Windup, EndAction = LifeTimeEndAction.Destroy });
            }
            return warnings;
        }
        catch
        {
            foreach (Entity entity in warnings) Destroy(manager, entity);
            throw;
        }
    }

    /// <summary>
    /// Spawns the channel buff with the caster as both source and target. The components that would
    /// tie its pose to the caster are removed, so it stays at the given start and rotation. A
    /// positive visualDuration also strips the hit, damage and buff-event components and gives the
    /// buff a finite lifetime. Otherwise the modification flags are extended. Null is returned if
    /// the buff cannot be created, and the buff is destroyed if setup throws.
    /// </summary>
    internal static Entity BeginChannel(EntityManager manager, ServerGameManager game,
        Entity caster, float3 start, quaternion rotation, float visualDuration = 0)
    {
        if (!game.TryInstantiateBuffEntityImmediate(caster, caster, Channel, out Entity raio, null, 1))
            return Entity.Null;
        try
        {
            manager.RemoveComponent<GetOwnerRotation>(raio);
            manager.RemoveComponent<GetTranslationOnSpawn>(raio);
            manager.RemoveComponent<ModifyRotation>(raio);
            manager.RemoveComponent<DestroyOnManualInterrupt>(raio);
            manager.RemoveComponent<CreateGameplayEventsOnAbilityImpaired>(raio);
            manager.SetComponentData(raio, new Rotation { Value = rotation });
            manager.SetComponentData(raio, new Translation { Value = start });
            manager.SetComponentData(raio, new LastTranslation { Value = start });
            // The flags are read once, changed by one of the two branches, and written back once
            // after them.
            BuffModificationFlagData flags = manager.GetComponentData<BuffModificationFlagData>(raio);
            if (visualDuration > 0)
            {
                manager.RemoveComponent<HitColliderCast>(raio);
                manager.RemoveComponent<DealDamageOnGameplayEvent>(raio);
                manager.RemoveComponent<ApplyBuffOnGameplayEvent>(raio);
                manager.RemoveComponent<RemoveBuffOnGameplayEvent>(raio);
                manager.RemoveComponent<RemoveBuffOnGameplayEventEntry>(raio);
                manager.RemoveComponent<CreateGameplayEventsOnHit>(raio);
                manager.RemoveComponent<DestroyOnGameplayEvent>(raio);
                manager.RemoveComponent<LimitAbilityPriorityBuff>(raio);
                manager.SetComponentData(raio, new LifeTime { Duration = visualDuration, EndAction = LifeTimeEndAction.Destroy });
                flags.ModificationTypes = 0;
            }
            else
                flags.ModificationTypes |= 1073741840L;
            manager.SetComponentData(raio, flags);
            return raio;
        }
        catch { Destroy(manager, raio); throw; }
    }

    /// <summary>
    /// Sets the entity's rotation and, when it has a TargetDirection, points both directions along
    /// the rotated forward axis (0, 0, 1).
    /// </summary>
    internal static void Face(EntityManager manager, Entity caster, quaternion rotation)
    {
        manager.SetComponentData(caster, new Rotation { Value = rotation });
        if (manager.TryGetComponentData(caster, out TargetDirection target))
        {
            target.Direction = target.AimDirection = math.mul(rotation, new float3(0, 0, 1));
            manager.SetComponentData(caster, target);
        }
    }

    /// <summary>
    /// Requires an existing, enabled entity with a Health component that is neither dead nor at
    /// zero or below.
    /// </summary>
    private static bool Alive(EntityManager manager, Entity entity)
        => entity != Entity.Null && manager.Exists(entity) &&
           !manager.HasComponent<Disabled>(entity) &&
           manager.TryGetComponentData(entity, out Health health) && !health.IsDead && health.Value > 0;

    /// <summary>
    /// Adds to Alive that the entity is a player character whose user entity exists and is
    /// connected.
    /// </summary>
    private static bool AlivePlayer(EntityManager manager, Entity entity)
        => Alive(manager, entity) && manager.TryGetComponentData(entity, out PlayerCharacter player) &&
           manager.Exists(player.UserEntity) &&
           manager.TryGetComponentData(player.UserEntity, out User user) &&
           user.IsConnected;

    private static bool InRoom(EntityManager manager, Member member, Entity entity)
    {
        // Positions that are not finite are rejected before they reach the reflected call.
        if (!manager.Exists(member.Heart) || !manager.Exists(member.Room) ||
            !manager.TryGetComponentData(entity, out Translation translation) ||
            !math.all(math.isfinite(translation.Value))) return false;
        // The third slot receives FloorAt's out value. It counts as being in the room only when
        // the call returns true and that value's FloorRoom equals this member's Room.
        object[] args = [member.Heart, translation.Value, null];
        return member.FloorAt.Invoke(null, args) is true &&
               member.FloorRoom.GetValue(args[2]) is Entity entered && entered == member.Room;
    }

    /// <summary>
    /// Clears Active before cleanup, so the group can start a new cast once its cooldown allows.
    /// Speeds are restored only if the caster still has the component. Destroy skips the Null beam
    /// of a cast that never fired.
    /// </summary>
    private static void Finish(EntityManager manager, Group group)
    {
        Cast cast = group.Active;
        group.Active = null;
        if (manager.Exists(cast.Caster) && manager.HasComponent<AiMoveSpeeds>(cast.Caster))
            manager.SetComponentData(cast.Caster, cast.Speeds);
        foreach (Entity warning in cast.Warnings) Destroy(manager, warning);
        Destroy(manager, cast.Beam);
    }

    private static void Destroy(EntityManager manager, Entity entity)
    {
        // Removal goes through a destroy event rather than an immediate destroy, and Null or
        // missing entities are skipped.
        if (entity != Entity.Null && manager.Exists(entity))
            DestroyUtility.CreateDestroyEvent(manager, entity, DestroyReason.Default, DestroyDebugReason.None);
    }
}
