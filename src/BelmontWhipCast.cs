using System;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Entities;

namespace WolfDashMechanic;

// Forces Belmont's native whip with a pre-cast of a chosen duration. Like Jade's snipe, it changes
// only the ability instance on the boss itself and keeps the original time for Restore.
internal sealed class BelmontWhipCast
{
    Entity ability;
    PrefabGUID group;
    AbilityCastTimeData original;

    internal bool IsPrepared(Entity candidate) => candidate != Entity.Null && candidate == ability;

    internal bool Begin(World world, Entity boss, float seconds)
    {
        EntityManager manager = world.EntityManager;
        ServerScriptMapper script = world.GetExistingSystemManaged<ServerScriptMapper>();
        if (script == null || !manager.Exists(boss)) return false;
        // Repeated calls without Restore reuse the instance already prepared, and the original time
        // is kept only once.
        if (!manager.HasComponent<AbilityCastTimeData>(ability))
        {
            Restore(world, boss);
            if (!TryFindWhip(world, boss, out group, out ability)) return false;
            original = manager.GetComponentData<AbilityCastTimeData>(ability);
        }
        AbilityCastTimeData time = original;
        time.MaxCastTime = new ModifiableFloat(seconds);
        manager.SetComponentData(ability, time);
        script.GetServerGameManager().ForceCastAbilityGroup(boss, group);
        // It counts as a native cast only when the boss's bar accepted the forced group or is already
        // casting the whip.
        return manager.TryGetComponentData(boss, out AbilityBar_Shared bar)
            && (bar.ForceCastGroup == group || bar.CastAbility.GetEntityOnServer() == ability);
    }

    internal void Restore(World world, Entity boss)
    {
        if (ability == Entity.Null) return;
        EntityManager manager = world.EntityManager;
        if (manager.HasComponent<AbilityCastTimeData>(ability)) manager.SetComponentData(ability, original);
        // A forced whip that has not started yet must not come out after the phase.
        if (manager.TryGetComponentData(boss, out AbilityBar_Shared bar) && bar.ForceCastGroup == group)
        {
            bar.ForceCastGroup = default;
            manager.SetComponentData(boss, bar);
        }
        ability = Entity.Null;
        group = default;
    }

    // Looks in the boss's own bar for the group whose name contains "Whip" and, in it, for the cast
    // instance (not the prefab) that has a cast time.
    static bool TryFindWhip(World world, Entity boss, out PrefabGUID group, out Entity ability)
    {
        EntityManager manager = world.EntityManager;
        group = default; ability = Entity.Null;
        if (!manager.HasBuffer<AbilityGroupSlotBuffer>(boss)) return false;
        PrefabLookupMap lookup = PrefabCollectionSystem.GetPrefabLookupMap(world);
        foreach (AbilityGroupSlotBuffer slot in manager.GetBuffer<AbilityGroupSlotBuffer>(boss, true))
        {
            if (!lookup.TryGetName(slot.BaseAbilityGroupOnSlot, out string name)
                || !name.Contains("Whip", StringComparison.OrdinalIgnoreCase)
                || !manager.TryGetComponentData(slot.GroupSlotEntity.GetEntityOnServer(), out AbilityGroupSlot runtime)) continue;
            Entity states = runtime.StateEntity.GetEntityOnServer();
            if (!manager.HasBuffer<AbilityStateBuffer>(states)) continue;
            foreach (AbilityStateBuffer state in manager.GetBuffer<AbilityStateBuffer>(states, true))
            {
                Entity candidate = state.StateEntity.GetEntityOnServer();
                if (!manager.HasComponent<AbilityCastTimeData>(candidate) || manager.HasComponent<Prefab>(candidate)) continue;
                group = slot.BaseAbilityGroupOnSlot; ability = candidate;
                return true;
            }
        }
        return false;
    }
}
