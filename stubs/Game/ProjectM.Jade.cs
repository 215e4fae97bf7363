// Stand-in for the game's ProjectM types that Jade's encounter uses (projectiles, mines, the decoy prop, the forced snipe cast); plain data, not the real game.
using System.Collections.Generic;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Stunlock.Core
{
    // Value equality (ability slots and states are matched by GUID).
    public partial struct PrefabGUID
    {
        public override bool Equals(object obj) => obj is PrefabGUID other && other.GuidHash == GuidHash;
        public override int GetHashCode() => GuidHash;
        public static bool operator ==(PrefabGUID a, PrefabGUID b) => a.GuidHash == b.GuidHash;
        public static bool operator !=(PrefabGUID a, PrefabGUID b) => a.GuidHash != b.GuidHash;
    }
}

namespace ProjectM
{
    public partial struct Projectile : IComponentData
    {
        public float3 StartPosition;
        public float3 EndPosition;
        public float Range;
        public float Speed;
        public float OverrideLifeTime;
        public bool TravelToMouseCursor;
        public bool RecalculateLifetimeBasedOnTarget;
    }

    public partial struct SpellMovement : IComponentData { public float3 StartPosition; public float3 TargetPosition; }
    public partial struct OffsetTranslationOnSpawn { public float3 Offset; }
    public partial struct EntityOwner : IComponentData { public Entity Owner; }
    public partial struct Dead : IComponentData { }
    public partial struct CreateGameplayEventsOnHit : IComponentData { }
    public partial struct ApplyKnockbackOnGameplayEvent : IComponentData { }
    public partial struct CreateGameplayEventsOnSpawn : IComponentData { }
    public partial struct SpawnTransform { public quaternion Rotation; }
    public partial struct AggroConsumer { public float3 PreCombatPosition; }
    public partial struct EntityAimData : IComponentData { public float3 AimPosition, ProjectileAimPosition, AimPositionPlane; }

    // Tile-placed props (the decoy dummy): footprint on the tile grid and the static/moved transform.
    public partial struct TilePosition : IComponentData { public int2 Tile; public byte CompressedHeight; }
    public partial struct BoundsMinMax { public int2 Min, Max; }
    public partial struct TileBounds : IComponentData { public BoundsMinMax Value; }
    public partial struct StaticTransformCompatible : IComponentData
    {
        public bool NonStatic;
        public Translation Translation;
        public Rotation Rotation;

        public void SetNonStaticTransform(Translation translation, Rotation rotation)
        {
            NonStatic = true;
            Translation = translation;
            Rotation = rotation;
        }
    }
    public partial struct Age : IComponentData { }

    // Abilities: the slots of a character's ability groups, the cast state entities under them.
    public partial struct AbilityGroupSlotBuffer : IBufferElementData { public PrefabGUID BaseAbilityGroupOnSlot; public NetworkedEntity GroupSlotEntity; }
    public partial struct AbilityGroupSlot : IComponentData { public NetworkedEntity StateEntity; }
    public partial struct AbilityStateBuffer : IBufferElementData { public NetworkedEntity StateEntity; }
    public partial struct AbilityState : IComponentData { public PrefabGUID AbilityId; }
    public partial struct AbilityCastTimeData : IComponentData { public ModifiableFloat MaxCastTime; }
    // A buffer element: what an ability spawns when cast (copied by value, put back after the scripted snipe).
    public partial struct AbilitySpawnPrefabOnCast : IBufferElementData { }

    public partial struct PrefabLookupMap
    {
        // Name lookup over the prefab table's asset names.
        public bool TryGetPrefabGuidWithName(string name, out PrefabGUID guid)
        {
            foreach (var (key, data) in AssetDataLookup ?? new Dictionary<PrefabGUID, PrefabAssetData>())
                if (data.AssetName.ToString() == name) { guid = key; return true; }
            guid = default;
            return false;
        }

        public bool TryGetPrefabGuidWithName(string name, ref PrefabGUID guid, bool flag)
        {
            if (!TryGetPrefabGuidWithName(name, out PrefabGUID found)) return false;
            guid = found;
            return true;
        }
    }
}

namespace ProjectM.Scripting
{
    public partial struct ServerGameManager
    {
        // Copies the prefab registered under the GUID at once; the copy belongs to the owner.
        public Entity InstantiateEntityImmediate(Entity owner, PrefabGUID prefab)
        {
            var manager = world.EntityManager;
            if (!PrefabCollectionSystem.GetPrefabLookupMap(world).GuidToEntityMap.TryGetValue(prefab, out var source))
                return Entity.Null;
            var entity = manager.Instantiate(source);
            if (manager.HasComponent<EntityOwner>(entity)) manager.SetComponentData(entity, new EntityOwner { Owner = owner });
            return entity;
        }

        // Queues the ability group on the character's bar; the ability system starts it.
        public void ForceCastAbilityGroup(Entity character, PrefabGUID group)
        {
            var manager = world.EntityManager;
            if (!manager.TryGetComponentData(character, out AbilityBar_Shared bar)) return;
            bar.ForceCastGroup = group;
            manager.SetComponentData(character, bar);
        }
    }
}
