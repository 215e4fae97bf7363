using System;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Entities;

namespace WolfDashMechanic;

// Força o chicote nativo de Belmont com um pré-cast de duração escolhida. Como o snipe da Jade,
// altera só a instância da habilidade no próprio chefe e guarda o tempo original para Restore.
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
        // Chamadas seguidas sem Restore reaproveitam a instância já preparada, e o tempo original
        // é guardado uma única vez.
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
        // Só conta como cast nativo quando a barra do chefe aceitou o grupo forçado ou já está
        // lançando o chicote.
        return manager.TryGetComponentData(boss, out AbilityBar_Shared bar)
            && (bar.ForceCastGroup == group || bar.CastAbility.GetEntityOnServer() == ability);
    }

    internal void Restore(World world, Entity boss)
    {
        if (ability == Entity.Null) return;
        EntityManager manager = world.EntityManager;
        if (manager.HasComponent<AbilityCastTimeData>(ability)) manager.SetComponentData(ability, original);
        // Um chicote forçado que ainda não começou não deve sair depois da fase.
        if (manager.TryGetComponentData(boss, out AbilityBar_Shared bar) && bar.ForceCastGroup == group)
        {
            bar.ForceCastGroup = default;
            manager.SetComponentData(boss, bar);
        }
        ability = Entity.Null;
        group = default;
    }

    // Procura na barra do próprio chefe o grupo cujo nome tem "Whip" e, nele, a instância de cast
    // (não o prefab) que tem tempo de cast.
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
