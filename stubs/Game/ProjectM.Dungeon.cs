// Stand-in for the game's ProjectM parts used by the dungeon files: castle and territory data, deaths, respawns, sun, unit level and stat buffs, inventories (not the real game).
using System;
using System.Runtime.CompilerServices;
using System.Text;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Stunlock.Core
{
    public partial struct PrefabGUID
    {
        // A stable hash of a prefab name (32-bit FNV-1a of its UTF-8 bytes).
        public static int CalculateGuidHash(string name)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name)) hash = (hash ^ b) * 16777619;
            return unchecked((int)hash);
        }
    }
}

namespace ProjectM.CastleBuilding
{
    public partial struct CastleTerritory : IComponentData { public int CastleTerritoryIndex; }
    // One block of a territory, in the block coordinates of the 5-unit grid.
    public partial struct CastleTerritoryBlocks : IBufferElementData { public int2 BlockCoordinate; }
}

namespace ProjectM
{
    public partial struct Dead : IComponentData { }
    public partial struct CastleHeart : IComponentData { }
    public partial struct VBloodUnit : IComponentData { }
    public partial struct AlertBuffer : IBufferElementData { }

    public partial struct ModifiableInt
    {
        public int _Value;
        public ModifiableInt(int value) { _Value = value; }
        public int Value { get => _Value; set => _Value = value; }
    }

    public partial struct UnitLevel : IComponentData { public ModifiableInt Level; }

    public enum UnitStatType { MaxHealth, PhysicalPower, SpellPower }
    public enum ModificationType { Add, AddToBase }

    public partial struct ModificationId { public int Id; }

    // Hands out modification ids, each new in the process.
    public partial struct ModificationIDs
    {
        static int last;
        public static ModificationIDs Create() => new();
        public ModificationId NewModificationId() => new() { Id = System.Threading.Interlocked.Increment(ref last) };
    }

    // On a buff entity: the stat changes the buff applies to its target.
    public partial struct ModifyUnitStatBuff_DOTS : IBufferElementData
    {
        public UnitStatType StatType;
        public ModificationType ModificationType;
        public float Value;
        public float Modifier;
        public ModificationId Id;
    }

    public partial struct TakeDamageInSun : IComponentData
    {
        public bool IsInSun;
        public float SunIntensity;
    }

    public partial struct PlayerLastValidPosition : IComponentData { public float3 LastValidPosition; }
    // On a dead character that may respawn.
    public partial struct RespawnCharacter : IComponentData { public Entity FadeEntity; }

    // A request to spawn a user's character.
    public partial struct SpawnCharacter : IComponentData
    {
        public Entity User;
        public Entity PreviousCharacter;
        public Entity CoffinEntity;
        public bool FirstTimeSpawn;
        public bool HasSpawned;
        public bool UseCustomSpawnLocation;
        public float3 CustomSpawnLocation;
    }

    public partial struct InventoryOwner : IComponentData { }
    public partial struct ItemData : IComponentData { }
    public partial struct InventoryBuffer : IBufferElementData
    {
        public PrefabGUID ItemType;
        public int Amount;
    }

    // In the stand-in an entity's inventory is the InventoryBuffer on the entity itself.
    public static partial class InventoryUtilities
    {
        public static bool TryGetInventoryEntity(EntityManager manager, Entity owner, out Entity inventory)
        {
            inventory = manager.HasBuffer<InventoryBuffer>(owner) ? owner : Entity.Null;
            return inventory != Entity.Null;
        }
    }

    public static partial class InventoryUtilitiesServer
    {
        // Takes `amount` of the item across its stacks, last stack first; false (nothing taken) when short.
        public static bool TryRemoveItem(EntityManager manager, Entity inventory, PrefabGUID item, int amount)
        {
            if (!manager.HasBuffer<InventoryBuffer>(inventory)) return false;
            var items = manager.GetBuffer<InventoryBuffer>(inventory);
            int held = 0;
            foreach (var stack in items) if (stack.ItemType == item) held += stack.Amount;
            if (held < amount) return false;
            for (int i = items.Length - 1; i >= 0 && amount > 0; i--)
            {
                if (items[i].ItemType != item) continue;
                int take = Math.Min(amount, items[i].Amount);
                amount -= take;
                if (take == items[i].Amount) items.RemoveAt(i);
                else items[i].Amount -= take;
            }
            return true;
        }
    }

    // The server's bootstrap: the host sets ServerIsInitialized once the world is ready.
    public partial class ServerBootstrapSystem : SystemBase
    {
        public bool ServerIsInitialized;

        // Queues a spawn request for the user's next character (played back with the command buffer).
        public void RespawnCharacter(EntityCommandBuffer commands, Entity userEntity, Il2CppSystem.Nullable_Unboxed<float3> customSpawnLocation,
            Entity previousCharacter, Entity fadeEntity, int spawnLocationIndex)
        {
            var request = commands.CreateEntity();
            commands.AddComponent(request, new SpawnCharacter
            {
                User = userEntity,
                PreviousCharacter = previousCharacter,
                UseCustomSpawnLocation = customSpawnLocation.HasValue,
                CustomSpawnLocation = customSpawnLocation.HasValue ? customSpawnLocation.Value : default,
            });
        }
    }

    // Spawns every waiting request: the user's new character, a living copy of the previous one, at the custom
    // location, else at the coffin, else where the previous one fell. The old body and the request go away.
    public partial class SpawnCharacterSystem : SystemBase
    {
        public EntityQuery _SpawnCharacterQuery;
        protected override void OnCreate() => _SpawnCharacterQuery = GetEntityQuery(ComponentType.ReadWrite<SpawnCharacter>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var manager = EntityManager;
            foreach (var entity in _SpawnCharacterQuery.ToEntityArray(Allocator.Temp))
            {
                var request = manager.GetComponentData<SpawnCharacter>(entity);
                if (request.HasSpawned) continue;
                Entity previous = request.PreviousCharacter;
                float3 at = request.UseCustomSpawnLocation ? request.CustomSpawnLocation
                    : manager.TryGetComponentData(request.CoffinEntity, out Translation coffin) ? coffin.Value
                    : manager.TryGetComponentData(previous, out Translation fell) ? fell.Value : default;
                Entity character = manager.Exists(previous) ? manager.Instantiate(previous) : manager.CreateEntity();
                manager.RemoveComponent<Dead>(character);
                if (manager.TryGetComponentData(character, out Health health))
                {
                    health.IsDead = false;
                    health.Value = health.MaxHealth.Value;
                    manager.SetComponentData(character, health);
                }
                manager.AddComponentData(character, new Translation { Value = at });
                if (manager.HasComponent<LastTranslation>(character)) manager.SetComponentData(character, new LastTranslation { Value = at });
                manager.AddComponentData(character, new PlayerCharacter { UserEntity = request.User });
                if (manager.TryGetComponentData(request.User, out User user))
                {
                    user.LocalCharacter = new NetworkedEntity(true, character);
                    manager.SetComponentData(request.User, user);
                }
                if (manager.Exists(previous)) manager.DestroyEntity(previous);
                manager.DestroyEntity(entity);
            }
        }
    }

    // Respawn requests reach the game through ServerBootstrapSystem.RespawnCharacter; this pass has no work of its own.
    public partial class RespawnCharacterSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }

    // Marks the dead of this frame's death events with Dead, then consumes the events (run OnDeathSystem before it).
    public partial class DeathEventListenerSystem : SystemBase
    {
        public EntityQuery _DeathEventQuery;
        protected override void OnCreate() => _DeathEventQuery = GetEntityQuery(ComponentType.ReadOnly<DeathEvent>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var manager = EntityManager;
            foreach (var entity in _DeathEventQuery.ToEntityArray(Allocator.Temp))
            {
                Entity died = manager.GetComponentData<DeathEvent>(entity).Died;
                if (manager.Exists(died)) manager.AddComponent<Dead>(died);
                manager.DestroyEntity(entity);
            }
        }
    }

    // Drops the inventory of this frame's dead: the items move into a bag entity where the owner fell.
    public partial class OnDeathSystem : SystemBase
    {
        public NativeList<Entity> _DropInventoryOnDeathEntities = new(Allocator.Persistent);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            using var deaths = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<DeathEvent>());
            foreach (var death in deaths.ToComponentDataArray<DeathEvent>(Allocator.Temp))
                if (InventoryUtilities.TryGetInventoryEntity(EntityManager, death.Died, out _)) _DropInventoryOnDeathEntities.Add(death.Died);
            DropInventoryOnDeath();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropInventoryOnDeath()
        {
            var manager = EntityManager;
            foreach (var owner in _DropInventoryOnDeathEntities)
            {
                if (!InventoryUtilities.TryGetInventoryEntity(manager, owner, out var inventory)) continue;
                var items = manager.GetBuffer<InventoryBuffer>(inventory);
                if (items.Length == 0) continue;
                var bag = manager.CreateEntity();
                manager.AddComponentData(bag, new InventoryOwner());
                manager.AddComponentData(bag, manager.TryGetComponentData(owner, out Translation at) ? at : default);
                var dropped = manager.AddBuffer<InventoryBuffer>(bag);
                foreach (var item in items) dropped.Add(item);
                items.Clear();
            }
            _DropInventoryOnDeathEntities.Clear();
        }
    }

    // Sun exposure (TakeDamageInSun) is set by the host's environment; this pass computes nothing of its own.
    public partial class CheckInSunSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }
}

namespace ProjectM.Scripting
{
    public partial struct ServerGameManager
    {
        // Adds to the item's first stack, or a new stack; false without an inventory.
        public bool TryAddInventoryItem(Entity inventory, PrefabGUID item, int amount)
        {
            var manager = world.EntityManager;
            if (amount <= 0 || !manager.HasBuffer<InventoryBuffer>(inventory)) return false;
            var items = manager.GetBuffer<InventoryBuffer>(inventory);
            for (int i = 0; i < items.Length; i++)
                if (items[i].ItemType == item)
                {
                    items[i].Amount += amount;
                    return true;
                }
            items.Add(new InventoryBuffer { ItemType = item, Amount = amount });
            return true;
        }
    }
}
