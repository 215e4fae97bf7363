/*
 * After the absorb-scaling system has run on the server world, this finds newly spawned absorb
 * buffs that match one of two prefab hashes and are owned by a player character. It overwrites
 * their absorb cap and lifetime with fixed values, replacing whatever the stat scaling produced.
 * IsEquipped separately reports whether a character has either of two ability-group hashes in any
 * ability slot, and PlayerCombatTuning uses it to halve damage.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.Gameplay.Systems;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace WolfDashMechanic;

internal static class PhantomAegis
{
    /// <summary>
    /// These values are compared against PrefabGUID.GuidHash. The first two select which buffs
    /// AfterAbsorbScaling rewrites, and the last two select slotted groups in IsEquipped.
    /// </summary>
    private const int ShieldBuff = 1050324275;
    private const int MagicSourceShieldBuff = 1433921398;
    private const int AbilityGroup = -2053450457;
    private const int RecastGroup = 1852992863;
    private const float ShieldCapacity = 1500f;
    private const float ShieldSeconds = 6f;

    internal static void AfterAbsorbScaling(MultiplyAbsorbCapByUnitStatsSystem system)
    {
        if (system.World.Name != "Server")
        {
            return;
        }

        EntityManager manager = system.EntityManager;
        // IncludeSpawnTag together with the required SpawnTag limits matches to buffs created this
        // frame. IncludeDisabled keeps those spawned in a disabled state as well.
        EntityQuery query = manager.CreateEntityQuery(new EntityQueryDesc
        {
            Options = EntityQueryOptions.IncludeDisabled | EntityQueryOptions.IncludeSpawnTag,
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<SpawnTag>(),
                ComponentType.ReadOnly<PrefabGUID>(),
                ComponentType.ReadOnly<EntityOwner>(),
                ComponentType.ReadWrite<AbsorbBuff>(),
                ComponentType.ReadWrite<LifeTime>()
            }
        });
        // The nested finally blocks dispose the array and the query even if a component read
        // throws, and they dispose the array first.
        try
        {
            NativeArray<Entity> attachments = query.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (Entity attachment in attachments)
                {
                    int id = manager.GetComponentData<PrefabGUID>(attachment).GuidHash;
                    if (id != ShieldBuff && id != MagicSourceShieldBuff)
                    {
                        continue;
                    }

                    Entity owner = manager.GetComponentData<EntityOwner>(attachment).Owner;
                    // Buffs whose owner is gone or is not a player keep the cap set by unit-stat
                    // scaling.
                    if (!manager.Exists(owner) || !manager.HasComponent<PlayerCharacter>(owner))
                    {
                        continue;
                    }

                    AbsorbBuff absorb = manager.GetComponentData<AbsorbBuff>(attachment);
                    // Because this runs after scaling, every matched buff ends with a cap of 1500
                    // and a 6 second duration, whatever the caster's stats.
                    absorb.AbsorbCap = ShieldCapacity;
                    manager.SetComponentData(attachment, absorb);

                    LifeTime life = manager.GetComponentData<LifeTime>(attachment);
                    life.Duration = ShieldSeconds;
                    manager.SetComponentData(attachment, life);
                }
            }
            finally
            {
                attachments.Dispose();
            }
        }
        finally
        {
            query.Dispose();
        }
    }

    /// <summary>
    /// Returns true as soon as any slot from 0 up to the slot buffer's length reads a group hash
    /// equal to AbilityGroup or RecastGroup. A character with no slot buffer counts as not
    /// equipped.
    /// </summary>
    internal static bool IsEquipped(EntityManager manager, Entity player)
    {
        if (!manager.HasBuffer<AbilityGroupSlotBuffer>(player))
        {
            return false;
        }

        int count = manager.GetBuffer<AbilityGroupSlotBuffer>(player, true).Length;
        for (int slot = 0; slot < count; slot++)
        {
            int id = WeaponSlots.ReadSlot(manager, player, slot, true, out _).GuidHash;
            if (id == AbilityGroup || id == RecastGroup)
            {
                return true;
            }
        }
        return false;
    }
}
