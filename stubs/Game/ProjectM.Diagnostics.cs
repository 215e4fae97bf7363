// Stand-in for the game's ProjectM parts used by Plugin, CombatDiagnostics and the dome: cast, dash, hit and damage events, the systems the plug-in hooks, server time and settings (not the real game).
using System.Runtime.CompilerServices;
using ProjectM.Sequencer;
using Stunlock.Sequencer;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace ProjectM
{
    // Server clock singleton (the host advances it each frame, on the server and on the client alike).
    public partial struct ServerTime : IComponentData
    {
        public double TimeOnServer;

        // Host: gives the world a ServerTime singleton that follows the clock world's elapsed time at the
        // start of each of the world's frames (the server's own clock; a client passes the server world).
        public static Entity Track(World world, World clock = null)
        {
            clock ??= world;
            var manager = world.EntityManager;
            var entity = manager.CreateEntity();
            manager.AddComponentData(entity, new ServerTime { TimeOnServer = clock.Time.ElapsedTime });
            world.FrameStarted += _ =>
            {
                if (manager.Exists(entity)) manager.SetComponentData(entity, new ServerTime { TimeOnServer = clock.Time.ElapsedTime });
            };
            return entity;
        }
    }

    public partial struct AbilityCastStartedEvent { public Entity Ability, AbilityGroup; public double Time; }
    public partial struct AbilityInterruptedEvent : IComponentData { public Entity Character, Ability; }
    public partial struct EntityAbilityInput : IComponentData { public ButtonInputAction CastInput; }

    public partial struct DamageTakenEvent : IComponentData { public Entity Entity, Source; public bool IsDoT; }
    public partial struct EntityHitConsumedEvent : IComponentData { public Entity Entity, EntityOwner, Source; public bool Destroyed; }
    public partial struct Buff : IComponentData { public Entity Target; }
    // On a defense buff: the spells it consumed.
    public partial struct CreateGameplayEventsOnHitConsume_SpellsConsumed : IBufferElementData { public Entity SpellSource; }
    // On a hit collider (a dash): what it touched.
    public partial struct HitTrigger : IBufferElementData { public Entity Target; public bool Ignore; public int CastIndex; }

    // Runs ability scripts for this frame's cast events, which are consumed.
    public partial class AbilityRunScriptsSystem : SystemBase
    {
        public EntityQuery _OnCastStartedQuery, _OnPreCastFinishedQuery, _OnInterruptedQuery;

        protected override void OnCreate()
        {
            _OnCastStartedQuery = GetEntityQuery(ComponentType.ReadOnly<AbilityCastStartedEvent>());
            _OnPreCastFinishedQuery = GetEntityQuery(ComponentType.ReadOnly<AbilityPreCastFinishedEvent>());
            _OnInterruptedQuery = GetEntityQuery(ComponentType.ReadOnly<AbilityInterruptedEvent>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (var query in new[] { _OnCastStartedQuery, _OnPreCastFinishedQuery, _OnInterruptedQuery })
                foreach (var entity in query.ToEntityArray(Allocator.Temp)) EntityManager.DestroyEntity(entity);
        }
    }

    // Client: reads the player's held ability keys onto the local character's input (ReadAbilityKeys, ProjectM.TestPlayers.cs).
    public partial class AbilityInputSystem : SystemBase
    {
        public override void OnUpdate() => HandleInput();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleInput() => ReadAbilityKeys();
    }

    // The server's game settings; ToStruct gives the balance values the simulation reads.
    public partial class ServerGameSettings
    {
        public UnitStatModifiers UnitModifiers_Global = new() { MaxHealthModifier = (half)1f };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ServerGameBalanceSettings ToStruct() => new() { UnitModifiers_Global = UnitModifiers_Global };
    }

    public partial struct ServerGameBalanceSettings { public UnitStatModifiers UnitModifiers_Global; }
    public partial struct UnitStatModifiers { public half MaxHealthModifier; }
}

namespace ProjectM.Gameplay
{
    // Marks a dash entity; a new dash also carries SpawnTag until Spawn_DashSystem has spawned it.
    public partial struct Dash : IComponentData { }

    public partial class Spawn_DashSystem : SystemBase
    {
        public EntityQuery _SpawnDashQuery;

        protected override void OnCreate() =>
            _SpawnDashQuery = GetEntityQuery(ComponentType.ReadOnly<Dash>(), ComponentType.ReadOnly<SpawnTag>());

        // The dashes are spawned: they lose SpawnTag and start acting.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (var entity in _SpawnDashQuery.ToEntityArray(Allocator.Temp)) EntityManager.RemoveComponent<SpawnTag>(entity);
        }
    }
}

namespace ProjectM.Gameplay.Systems
{
    public partial class StatChangeSystem
    {
        // The DamageTakenEvents of the damage applied this frame.
        public EntityQuery _DamageTakenEventQuery;
        protected override void OnCreate() => _DamageTakenEventQuery = GetEntityQuery(ComponentType.ReadOnly<DamageTakenEvent>());
    }

    // Turns this frame's hit-consumed events into gameplay events; the events are consumed.
    public partial class CreateGameplayEventOnOwnerSpellHitConsumedSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            using var query = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<EntityHitConsumedEvent>());
            foreach (var entity in query.ToEntityArray(Allocator.Temp)) EntityManager.DestroyEntity(entity);
        }
    }

    // Hit detection is the host's part (it fills HitTrigger and the consumed-spell buffers); nothing to model here.
    public partial class HitCastColliderProcessSystem_Recursive : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }
}

namespace ProjectM.Sequencer
{
    // Client: starts the sequence of each new SpawnSequenceForEntity entity and keeps its instance on it.
    public partial class SpawnSequenceForEntitySystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var manager = EntityManager;
            using var query = manager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadWrite<SpawnSequenceForEntity>() },
                Options = EntityQueryOptions.IncludeDisabled | EntityQueryOptions.IncludeSpawnTag,
            });
            var prefabs = PrefabCollectionSystem.GetPrefabLookupMap(World).GuidToEntityMap;
            foreach (var entity in query.ToEntityArray(Allocator.Temp))
            {
                var data = manager.GetComponentData<SpawnSequenceForEntity>(entity);
                if (data.SequenceInstance.Id != Entity.Null) continue;
                prefabs.TryGetValue(data.SequenceGuid.ToPrefabGUID(), out var prefab);
                manager.TryGetComponentData(entity, out Translation at);
                manager.TryGetComponentData(entity, out Rotation facing);
                var target = data.PlayOnSelf ? entity : data.Target.GetSyncedEntityOrNull();
                data.SequenceInstance = SequenceUtility.PlaySequence(manager, target, prefab, at, facing, entity);
                manager.SetComponentData(entity, data);
            }
        }
    }
}

namespace ProjectM.UI
{
    // Client: shows the chat messages that arrived from the server, consuming them.
    public partial class ClientChatSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            using var query = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<Network.ChatMessageServerEvent>());
            foreach (var entity in query.ToEntityArray(Allocator.Temp)) EntityManager.DestroyEntity(entity);
        }
    }
}
