// Stand-in for the game's ProjectM/Stunlock parts used by the Angel encounter: components, buffs, damage, kills, destroy, chat, SCT, prefab map, tile collision (not the real game).
using System;
using System.Collections.Generic;
using ProjectM.Network;
using ProjectM.Physics;
using ProjectM.Tiles;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Stunlock.Core
{
    public partial struct PrefabGUID : IComponentData
    {
        public int GuidHash;
        public PrefabGUID(int guidHash) { GuidHash = guidHash; }
        public PrefabIdentifier ToIdentifier() => new() { PrefabGuid = this };
        public override string ToString() => $"PrefabGUID({GuidHash})";
    }

    public partial struct PrefabIdentifier { public PrefabGUID PrefabGuid; }
}

namespace Stunlock.Localization
{
    public partial struct LocalizationKey { public Guid Key; }
}

namespace ProjectM.Network
{
    public partial struct User : IComponentData { public bool IsConnected; }
}

namespace ProjectM.Pathfinding
{
    public partial struct PathBuffer : IBufferElementData { }
}

namespace ProjectM.Physics
{
    public enum TriggerShapeType { None, Circle }
}

namespace ProjectM.Gameplay.Scripting
{
    // The boss's "switch form under a health fraction" script state.
    public partial struct Script_ApplyBuffUnderHealthThreshold_DataServer : IComponentData
    {
        public PrefabGUID NewBuffEntity;
        public bool ThresholdMet;
        public float HealthFactor;
    }
}

namespace ProjectM.Sequencer
{
    public partial struct SpawnSequenceForEntity : IComponentData
    {
        public SequenceGUID SequenceGuid;
        public NetworkedEntity Target;
        public float Scale;
        public bool PlayOnSelf;
    }
}

namespace ProjectM.Scripting
{
    public partial class ServerScriptMapper : SystemBase
    {
        public ServerGameManager GetServerGameManager() => new(World);
    }

    public partial struct ServerGameManager
    {
        readonly World world;
        // The networked sequence prefab (651179295) that visual effects are copied from.
        public Entity _NetworkedSequence;

        public ServerGameManager(World world)
        {
            this.world = world;
            PrefabCollectionSystem.GetPrefabLookupMap(world).GuidToEntityMap.TryGetValue(new PrefabGUID(651179295), out _NetworkedSequence);
        }

        // Ends the character's current cast.
        public void InterruptCast(Entity character)
        {
            var manager = world.EntityManager;
            if (!manager.TryGetComponentData(character, out AbilityBar_Shared bar)) return;
            bar.SyncedIsCasting = false;
            manager.SetComponentData(character, bar);
        }

        public bool TryGetBuff(Entity target, PrefabIdentifier buff, out Entity buffEntity)
        {
            var manager = world.EntityManager;
            buffEntity = Entity.Null;
            if (!manager.HasBuffer<BuffBuffer>(target)) return false;
            foreach (var entry in manager.GetBuffer<BuffBuffer>(target))
                if (entry.PrefabGuid.GuidHash == buff.PrefabGuid.GuidHash && manager.Exists(entry.Entity))
                {
                    buffEntity = entry.Entity;
                    return true;
                }
            return false;
        }

        // Copies the buff prefab at once and lists it on the target.
        public bool TryInstantiateBuffEntityImmediate(Entity owner, Entity target, PrefabGUID buff, out Entity buffEntity, object extra, int count)
        {
            var manager = world.EntityManager;
            buffEntity = Entity.Null;
            if (!manager.Exists(target) || !PrefabCollectionSystem.GetPrefabLookupMap(world).GuidToEntityMap.TryGetValue(buff, out var prefab))
                return false;
            buffEntity = manager.Instantiate(prefab);
            var list = manager.HasBuffer<BuffBuffer>(target) ? manager.GetBuffer<BuffBuffer>(target) : manager.AddBuffer<BuffBuffer>(target);
            list.Add(new BuffBuffer { PrefabGuid = buff, Entity = buffEntity });
            return true;
        }
    }
}

namespace ProjectM.Shared
{
    // Buff parts that the sentence strips from its restraint.
    public partial struct HideWeapon : IComponentData { }
    public partial struct DiminishingReturn : IComponentData { }
    public partial struct DiminishingReturnElement : IBufferElementData { }
}

namespace ProjectM.Tiles
{
    // One collision rectangle of the tile world on one height level; the host builds them from the layout.
    public partial struct TileCell
    {
        public float2 Min, Max;
        public byte HeightLevel;
        public MapCollisionFlags Flags;
    }

    public partial struct TileWorld
    {
        public NativeList<int2> ChunkAllocation;
        public NativeList<TileCell> WorldCells;
    }

    public partial struct TileWorldSingleton : IComponentData
    {
        public TileWorld Tiles;
        public TileWorld GetTileWorld() => Tiles;
    }

    [Flags]
    public enum MapCollisionFlags
    {
        None = 0,
        Walkable = 1,
        BlocksPathFinding = 2,
        AbilityTargeting = 4,
        Movement = 8,
        SolidCollision = 16,
        BlockMovement = 32,
        CollidesWorld = 64,
    }

    public static partial class TileMapCollisionMath
    {
        public partial struct TilePolygons : IDisposable { public void Dispose() { } }
        public partial struct MapData { public TileWorld Tiles; }

        // True when a cell on this height level with any of the flags overlaps the circle.
        public static bool CheckStaticCircle(ref MapData map, float2 center, byte heightLevel, float radius, MapCollisionFlags flags)
        {
            if (!map.Tiles.WorldCells.IsCreated) return false;
            foreach (var cell in map.Tiles.WorldCells)
            {
                if (cell.HeightLevel != heightLevel || (cell.Flags & flags) == 0) continue;
                var nearest = math.min(math.max(center, cell.Min), cell.Max);
                if (math.distancesq(nearest, center) < radius * radius) return true;
            }
            return false;
        }
    }

    public static partial class TileCollisionHelper
    {
        public static TileMapCollisionMath.TilePolygons CreateLinePolygon() => default;
        public static TileMapCollisionMath.MapData CreateMapData(TileMapCollisionMath.TilePolygons polygons, TileWorld tiles) => new() { Tiles = tiles };
    }

    public static partial class TileLayerUtility
    {
        // One level per 2.5 units of height (a floor and what stands on it share a level).
        public static byte GetHeightLevel(float y) => unchecked((byte)(int)MathF.Round(y / 2.5f));
    }
}

namespace ProjectM
{
    public partial struct ModifiableFloat
    {
        public float _Value;
        public ModifiableFloat(float value) { _Value = value; }
        public float Value { get => _Value; set => _Value = value; }
    }

    public partial struct ModifiableLong { public long _Value; }

    public partial struct SequenceGUID
    {
        public int GuidHash;
        public SequenceGUID(int guidHash) { GuidHash = guidHash; }
    }

    public partial struct Health : IComponentData
    {
        public float Value;
        public ModifiableFloat MaxHealth;
        public float MaxRecoveryHealth;
        public bool IsDead;
    }

    public partial struct PlayerCharacter : IComponentData { public Entity UserEntity; }

    public partial struct NetworkedEntity
    {
        Entity entity;
        public NetworkedEntity(bool isNetworked, Entity entity) { this.entity = entity; }
        public Entity GetEntityOnServer() => entity;
    }

    public partial struct AggroConsumer : IComponentData
    {
        public NetworkedEntity AggroTarget;
        public NetworkedEntity AlertTarget;
        public float ProximityWeight;
    }

    public partial struct AggroBuffer : IBufferElementData
    {
        public Entity Entity;
        public bool IsPlayer;
        public float ProximityValue;
        public float Weight;
        public double TaggedForRemovalTime;
    }

    public partial struct SpawnTransform : IComponentData { public float3 Position; }
    public partial struct BuffBuffer : IBufferElementData { public PrefabGUID PrefabGuid; public Entity Entity; }

    public enum DestroyReason { Default }
    public enum DestroyDebugReason { None }

    public static partial class DestroyUtility
    {
        // The entity leaves the store at once.
        public static void CreateDestroyEvent(EntityManager manager, Entity entity, DestroyReason reason, DestroyDebugReason debugReason)
        {
            manager.DestroyEntity(entity);
        }
    }

    public enum DestroyStateEnum { NotDestroyed = 0, Alive = NotDestroyed, Live = NotDestroyed }
    public partial struct DestroyState : IComponentData { public DestroyStateEnum Value; }

    public partial struct BuffModificationFlagData : IComponentData { public long ModificationTypes; }
    public partial struct BuffableFlagState : IComponentData { public ModifiableLong Value; }
    public partial struct AiMoveSpeeds : IComponentData { public ModifiableFloat Walk, Run, Circle, Return; }
    public partial struct AbilityBar_Shared : IComponentData { public PrefabGUID ForceCastGroup; public bool SyncedIsCasting; }
    public partial struct Immortal : IComponentData { public bool IsImmortal; }
    public partial struct LastTranslation : IComponentData { public float3 Value; }
    public partial struct Velocity : IComponentData { public float3 Value; }

    public enum LifeTimeEndAction { None, Destroy }
    public partial struct LifeTime : IComponentData { public float Duration; public LifeTimeEndAction EndAction; }

    public partial struct TargetAOESequence : IBufferElementData { public SequenceGUID Sequence; public SequenceGUID ImpactSequence; }

    public partial struct HitColliderShape { public TriggerShapeType Type; public float RadiusOrWidth; }
    public partial struct HitColliderCast : IBufferElementData { public HitColliderShape Shape; }

    public enum MainDamageType { Holy }
    public partial struct DealDamageParameters
    {
        public MainDamageType MainType;
        public float MainFactor, RawDamageValue, RawDamagePercent;
    }
    public partial struct DealDamageOnGameplayEvent : IBufferElementData { public DealDamageParameters Parameters; }

    public partial struct TargetAoE : IComponentData
    {
        public enum TargetPositionTypeEnum { PlayerTeamsCastLocation }
        public enum HandleCollisionTypeEnum { HandleAsIs }
        public TargetPositionTypeEnum TargetPositionType;
        public HandleCollisionTypeEnum HandleCollisionType;
        public float3 StartPosition, EndPosition;
        public float MinRange, MaxRandomTimeAdded, MinTime, MaxTime;
        public bool UseRandomOffset, FindValidPositionFromMax;
    }

    // Spawn-time and buff tags that the code strips from copies.
    public partial struct GetTranslationOnSpawn : IComponentData { }
    public partial struct GetOwnerRotation : IComponentData { }
    public partial struct GetOwnerRotationOnlyOnSpawnTag : IComponentData { }
    public partial struct GetOwnerTeamOnSpawn : IComponentData { }
    public partial struct OffsetTranslationOnSpawn : IComponentData { }
    public partial struct OffsetLastTranslationOnSpawn : IComponentData { }
    public partial struct ApplyBuffOnGameplayEvent : IComponentData { }

    public enum StatType { Health = 0 }

    public enum StatChangeReason { Default = 0, Damage = 1, Lava = 2, VampiricCurse = 3, Any = 4, Max = 5 }

    [Flags]
    public enum StatChangeFlag
    {
        None = 0,
        Heal = 1 << 0,
        CanKill = 1 << 1,
        DontSendMessages = 1 << 2,
        DontForceAiAggro = 1 << 3,
        BreakConcentration = 1 << 4,
        DamageSplit = 1 << 5,
        ShowInCombatLog = 1 << 9,
        ShowAttackerInCombatLog = 1 << 10,
        TriggerHealthChangeProcs = 1 << 18,
    }

    // A pending change of a stat, applied by StatChangeSystem.
    public partial struct StatChangeEvent : IComponentData
    {
        public const StatType DefaultStatType = StatType.Health;
        public StatType StatType;
        public Entity Entity;
        public Entity Source;
        public float Change;
        public float OriginalChange;
        public int StatChangeFlags;
        public StatChangeReason Reason;

        public static int CreateDefaultStatChangeFlags() => (int)StatChangeFlag.None;

        public static Entity CreateStatChangeEvent(EntityManager manager, StatType statType, Entity target, float change,
            int flags, StatChangeReason reason, Entity source)
        {
            var entity = manager.CreateEntity();
            manager.AddComponentData(entity, new StatChangeEvent
            {
                StatType = statType, Entity = target, Source = source, Change = change, OriginalChange = change,
                StatChangeFlags = flags, Reason = reason,
            });
            return entity;
        }
    }

    // A pending hit; DealDamageSystem turns it into a health change.
    public partial struct DealDamageEvent : IComponentData
    {
        public Entity Target;
        public Entity Source;
        public DealDamageParameters Parameters;

        /// <summary>
        /// The modifier argument is neither stored nor used in this stub, unlike the game, where a
        /// hit's damage is also scaled by the attacker's power through MainFactor.
        /// </summary>
        public static Entity CreateDealDamageEvent(EntityManager manager, Entity target, DealDamageParameters parameters, Entity source, float modifier)
        {
            var entity = manager.CreateEntity();
            manager.AddComponentData(entity, new DealDamageEvent { Target = target, Source = source, Parameters = parameters });
            return entity;
        }
    }

    public partial struct DeathEvent : IComponentData { public Entity Died; public Entity Killer; }

    public static partial class StatChangeUtility
    {
        // Sets the victim dead at zero health and raises its death event.
        public static void KillEntity(EntityManager manager, Entity victim, Entity killer, double time, StatChangeReason reason, bool b)
        {
            if (!manager.TryGetComponentData(victim, out Health health) || health.IsDead) return;
            health.Value = 0f;
            health.IsDead = true;
            manager.SetComponentData(victim, health);
            manager.AddComponentData(manager.CreateEntity(), new DeathEvent { Died = victim, Killer = killer });
        }
    }

    public static partial class ServerChatUtils
    {
        // A system chat event entity replicated only to that user (the user entity its character names).
        public static void SendSystemMessageToClient(EntityManager manager, User user, ref FixedString512Bytes message)
        {
            Entity entity = manager.CreateEntity();
            manager.AddComponentData(entity, new ChatMessageServerEvent { MessageType = ServerChatMessageType.System, MessageText = message });
            if (!manager.TryGetComponentData(user.LocalCharacter.GetEntityOnServer(), out PlayerCharacter character)) return;
            manager.AddComponent<OnlySyncToUsersTag>(entity);
            manager.AddBuffer<SyncToUserBuffer>(entity).Add(new() { UserEntity = character.UserEntity });
        }
    }

    public partial struct PrefabLookupMap { public Dictionary<PrefabGUID, Entity> GuidToEntityMap; }

    public partial class PrefabCollectionSystem : SystemBase
    {
        // The host fills this from the prefab table.
        public PrefabLookupMap _PrefabLookupMap = new() { GuidToEntityMap = new() };

        public static PrefabLookupMap GetPrefabLookupMap(World world) =>
            world.GetExistingSystemManaged<PrefabCollectionSystem>()?._PrefabLookupMap ?? new PrefabLookupMap { GuidToEntityMap = new() };
    }

    public partial struct RootPrefabCollection : IComponentData { public PrefabLookupMap PrefabLookupMap; public PrefabGUID SCTCollectionPrefabGUID; }
    public partial struct SCTTypeCollection : IComponentData { public LocalizationKey SecondsValueKey; public PrefabGUID Generic_Type; }

    // A floating combat text shown to one user.
    public partial struct ScrollingCombatTextMessage : IComponentData
    {
        public Guid Key;
        public float3 Position, Color;
        public Entity Target, UserEntity;
        public int Value;
        public PrefabGUID Type;

        public static void Create(EntityManager manager, EntityCommandBuffer commands, Guid key, float3 position, float3 color,
            Entity target, int value, PrefabGUID type, Entity userEntity)
        {
            var entity = commands.CreateEntity();
            commands.AddComponent(entity, new ScrollingCombatTextMessage
            {
                Key = key, Position = position, Color = color, Target = target, Value = value, Type = type, UserEntity = userEntity,
            });
        }
    }
}

namespace ProjectM.Gameplay.Systems
{
    // Turns each pending hit into a health change on its target and consumes the hit.
    public partial class DealDamageSystem : SystemBase
    {
        public override void OnUpdate()
        {
            var manager = EntityManager;
            using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<DealDamageEvent>());
            foreach (var entity in query.ToEntityArray(Allocator.Temp))
            {
                var hit = manager.GetComponentData<DealDamageEvent>(entity);
                // Only a positive RawDamageValue turns into a health loss. A hit that sets only
                // MainFactor or RawDamagePercent is destroyed without changing health, unlike the
                // game, which also applies those factors.
                if (hit.Parameters.RawDamageValue > 0f)
                    StatChangeEvent.CreateStatChangeEvent(manager, StatType.Health, hit.Target, -hit.Parameters.RawDamageValue,
                        (int)StatChangeFlag.CanKill, StatChangeReason.Damage, hit.Source);
                manager.DestroyEntity(entity);
            }
        }
    }
}
