// Stand-in for the game's ability casting, entity lifetimes and respawn state as the host's frame loop runs them: forced casts start and release, LifeTime ends, dead players may respawn (not the real game).
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM
{
    // Starts the cast forced on an ability bar: the bar casts the ability of the group's slot and an AbilityCastStartedEvent
    // is raised; once the ability's cast time has passed, an AbilityPreCastFinishedEvent. An interrupted cast raises
    // AbilityInterruptedEvent.
    public partial class AbilityCastSystem : SystemBase
    {
        readonly Dictionary<Entity, (Entity Group, Entity Ability, double Release)> casts = new();

        public override void OnUpdate()
        {
            var manager = EntityManager;
            double now = World.Time.ElapsedTime;
            using var query = manager.CreateEntityQuery(ComponentType.ReadWrite<AbilityBar_Shared>());
            foreach (var unit in query.ToEntityArray(Allocator.Temp))
            {
                var bar = manager.GetComponentData<AbilityBar_Shared>(unit);
                if (casts.TryGetValue(unit, out var cast))
                {
                    if (!bar.SyncedIsCasting || bar.CastAbility.GetEntityOnServer() != cast.Ability)
                        Raise(new AbilityInterruptedEvent { Character = unit, Ability = cast.Ability });
                    else if (now < cast.Release) continue;
                    else
                    {
                        Raise(new AbilityPreCastFinishedEvent { Character = unit, AbilityGroup = cast.Group, Ability = cast.Ability });
                        bar.SyncedIsCasting = false;
                        bar.CastAbility = default;
                        manager.SetComponentData(unit, bar);
                    }
                    casts.Remove(unit);
                    continue;
                }
                if (bar.ForceCastGroup.GuidHash == 0 || !TryFindGroup(manager, unit, bar.ForceCastGroup, out var group, out var ability)) continue;
                bar.ForceCastGroup = default;
                bar.SyncedIsCasting = true;
                bar.CastAbility = new NetworkedEntity(true, ability);
                manager.SetComponentData(unit, bar);
                float castTime = manager.TryGetComponentData(ability, out AbilityCastTimeData time) ? time.MaxCastTime.Value : 0f;
                casts[unit] = (group, ability, now + castTime);
                Raise(new AbilityCastStartedEvent { Character = unit, AbilityGroup = group, Ability = ability, Time = now });
            }
            foreach (var gone in casts.Keys.Where(unit => !manager.Exists(unit)).ToList()) casts.Remove(gone);
        }

        void Raise<T>(T data) => EntityManager.AddComponentData(EntityManager.CreateEntity(), data);

        // The unit's slot holding the group: its state entity and the state's first ability.
        static bool TryFindGroup(EntityManager manager, Entity unit, Stunlock.Core.PrefabGUID id, out Entity group, out Entity ability)
        {
            group = ability = Entity.Null;
            if (!manager.HasBuffer<AbilityGroupSlotBuffer>(unit)) return false;
            foreach (var slot in manager.GetBuffer<AbilityGroupSlotBuffer>(unit))
            {
                if (!manager.TryGetComponentData(slot.GroupSlotEntity.GetEntityOnServer(), out AbilityGroupSlot runtime)) continue;
                var state = runtime.StateEntity.GetEntityOnServer();
                if (!manager.TryGetComponentData(state, out AbilityGroupState info) || info.GroupId != id
                    || !manager.HasBuffer<AbilityStateBuffer>(state) || manager.GetBuffer<AbilityStateBuffer>(state).Length == 0) continue;
                group = state;
                ability = manager.GetBuffer<AbilityStateBuffer>(state)[0].StateEntity.GetEntityOnServer();
                return true;
            }
            return false;
        }
    }

    // Ends lifetimes: an entity whose LifeTime ends in Destroy is destroyed once Duration seconds of world time have passed
    // since this system first saw it.
    public partial class LifeTimeSystem : SystemBase
    {
        readonly Dictionary<Entity, double> born = new();

        public override void OnUpdate()
        {
            var manager = EntityManager;
            double now = World.Time.ElapsedTime;
            using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<LifeTime>());
            var live = new HashSet<Entity>();
            foreach (var entity in query.ToEntityArray(Allocator.Temp))
            {
                live.Add(entity);
                if (!born.TryGetValue(entity, out double start)) born[entity] = start = now;
                var life = manager.GetComponentData<LifeTime>(entity);
                if (life.EndAction == LifeTimeEndAction.Destroy && now - start >= life.Duration)
                    DestroyUtility.CreateDestroyEvent(manager, entity, DestroyReason.Default, DestroyDebugReason.None);
            }
            foreach (var gone in born.Keys.Where(entity => !live.Contains(entity)).ToList()) born.Remove(gone);
        }
    }

    // A dead player character may respawn: it gets RespawnCharacter (the respawn request itself goes through
    // ServerBootstrapSystem.RespawnCharacter).
    public partial class DeadCharacterSystem : SystemBase
    {
        public override void OnUpdate()
        {
            var manager = EntityManager;
            using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<PlayerCharacter>(), ComponentType.ReadOnly<Dead>());
            foreach (var character in query.ToEntityArray(Allocator.Temp))
                if (!manager.HasComponent<RespawnCharacter>(character)) manager.AddComponentData(character, new RespawnCharacter());
        }
    }
}
