// Stand-in for the game's ProjectM / Stunlock types that the Tristan encounter, its marker channel and its client visuals call (not the real game).
using System;
using System.Collections.Generic;
using Stunlock.Core;
using Stunlock.Sequencer;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Stunlock.Core
{
    // A 128-bit asset id written as 32 hex digits.
    public partial struct AssetGuid : IEquatable<AssetGuid>
    {
        Guid value;
        public static AssetGuid FromString(string hex) => new() { value = Guid.ParseExact(hex, "N") };
        public bool Equals(AssetGuid other) => value == other.value;
        public override bool Equals(object obj) => obj is AssetGuid other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString("N");
    }
}

namespace Stunlock.Sequencer
{
    // Marks a prefab as a playable sequence.
    public partial struct SequenceAsset : IComponentData { }

    // A playing sequence; a sequence system ends it once ShouldDestroy is set.
    public partial struct SequenceInstance : IComponentData
    {
        public bool ShouldDestroy;
        public bool DestroyThisFrame;
        public Entity Prefab;
        public Entity Target;
    }

    public partial struct SequenceInstanceId { public Entity Id; }

    public enum BlackboardRegisterType { None, Entity }

    public partial struct SequenceInputElement
    {
        public BlackboardRegisterType Type;
        public FixedString64Bytes Name;
        public int Index;
    }

    public partial struct SequenceInputData { public BlobArray<SequenceInputElement> Inputs; }

    // On a sequence prefab: the named registers its graph reads.
    public partial struct SequenceInput : IComponentData { public BlobAssetReference<SequenceInputData> SequenceInputBlob; }

    // One register of a playing sequence.
    public partial struct BlackboardElement : IBufferElementData { public Entity Entity; }

    public partial struct Blackboard
    {
        readonly DynamicBuffer<BlackboardElement> registers;
        public Blackboard(DynamicBuffer<BlackboardElement> registers) { this.registers = registers; }

        public void WriteRegister(int index, Entity value)
        {
            while (registers.Length <= index) registers.Add(default);
            registers[index] = new BlackboardElement { Entity = value };
        }
    }

    public static partial class SequenceUtility
    {
        // Starts an instance of the sequence prefab on the target: a new entity with its place and
        // one empty register per input of the prefab.
        public static SequenceInstanceId PlaySequence(EntityManager manager, Entity target, Entity prefab,
            Translation position, Rotation rotation, Entity owner)
        {
            Entity instance = manager.CreateEntity();
            manager.AddComponentData(instance, new SequenceInstance { Prefab = prefab, Target = target });
            manager.AddComponentData(instance, position);
            manager.AddComponentData(instance, rotation);
            var registers = manager.AddBuffer<BlackboardElement>(instance);
            if (manager.TryGetComponentData(prefab, out SequenceInput input) && input.SequenceInputBlob.IsCreated)
                for (int i = 0; i < input.SequenceInputBlob.Value.Inputs.Length; i++) registers.Add(default);
            return new SequenceInstanceId { Id = instance };
        }
    }
}

namespace ProjectM
{
    public partial struct BuffableFlagState
    {
        public bool IsSet(BuffModificationTypes flags) => (Value._Value & (long)flags) == (long)flags;
    }

    [Flags]
    public enum BuffModificationTypes : long { None = 0 }

    public partial struct AbilityCastStartedEvent : IComponentData { public Entity Character; }

    public partial struct NetworkedEntity
    {
        // The stand-in keeps the entity of its own world, so the client resolves it as is.
        public Entity GetSyncedEntityOrNull() => entity;
    }

    public partial struct EntityInput : IComponentData { public float2 Movement; }
    public partial struct Knockback : IComponentData { }

    // Client singletons: the local player's character and user.
    public partial struct LocalCharacter : IComponentData { }
    public partial struct LocalUser : IComponentData { }

    public partial struct SequenceGUID
    {
        public PrefabGUID ToPrefabGUID() => new(GuidHash);
    }

    // On a buff prefab: the sequences it plays.
    public partial struct BuffSequence : IBufferElementData { public SequenceGUID SequenceGuid; }

    public partial struct PrefabAssetData
    {
        public AssetGuid AssetGuid;
        public FixedString128Bytes AssetName;
    }

    public partial struct PrefabLookupMap
    {
        // The prefabs' asset ids and names (filled by the host with the prefab table).
        public Dictionary<PrefabGUID, PrefabAssetData> AssetDataLookup;

        public PrefabLookupMap()
        {
            GuidToEntityMap = new();
            AssetDataLookup = new();
        }
    }
}

namespace ProjectM.Network
{
    public partial struct User : IComponentData { public NetworkedEntity LocalCharacter; }

    // Replication is restricted to the users in the entity's SyncToUserBuffer.
    public partial struct OnlySyncToUsersTag : IComponentData { }
    public partial struct SyncToUserBuffer : IBufferElementData { public Entity UserEntity; }

    public enum ServerChatMessageType { System, Local }

    public partial struct ChatMessageServerEvent : IComponentData
    {
        public ServerChatMessageType MessageType;
        public FixedString512Bytes MessageText;
    }
}

namespace ProjectM.Sequencer
{
    public partial struct SpawnSequenceForEntity : IComponentData
    {
        public NetworkedEntity SecondaryTarget;
        // The sequence that the client started for this entity.
        public SequenceInstanceId SequenceInstance;
    }
}

namespace ProjectM.Tiles
{
    public static partial class TileMapCollisionMath
    {
        // The form for a height level kept as a float (TristanEncounter stores GetHeightLevel in a float).
        public static bool CheckStaticCircle(ref MapData map, float2 center, float heightLevel, float radius, MapCollisionFlags flags) =>
            CheckStaticCircle(ref map, center, (byte)heightLevel, radius, flags);
    }
}
