/*
 * Forces fixed ability cooldowns on player characters in the server world, at most once every
 * tenth of a second. Each pass sets each player's cooldown recovery rate to 100 and remembers the
 * prior rate. It then gives ability states a cooldown picked by slot and group: the death knight
 * group, the special weapon slot, recast or hidden abilities, or named defensive and buff groups
 * resolved once per world from prefab names. The pre-override AbilityCooldownData is kept per
 * ability entity so Clear can restore it along with the recovery rates. Each pass also adjusts
 * player-owned death knight minions, and all tracked state is dropped when the world's sequence
 * number changes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace WolfDashMechanic;

internal sealed class PlayerCooldown(
    float dash,
    float defense,
    float buff,
    float ultimate)
{
    /// <summary>
    /// Maps each character to the last recovery rate seen that was not RecoveryRate, which is what
    /// Clear puts back.
    /// </summary>
    private readonly Dictionary<Entity, float> previousRates = [];
    /// <summary>
    /// The stored Data is the cooldown as first seen before any override, and repeat overrides keep
    /// it. Seconds is the value this class last wrote, which Clear uses to check the override is
    /// still in place.
    /// </summary>
    private readonly Dictionary<Entity, (AbilityCooldownData Data, float Seconds)> cooldowns = [];
    /// <summary>
    /// Maps ability group GUIDs to seconds and is filled only by ResolveCatalog. A group that is
    /// not listed reads as 0, and 0 means no override.
    /// </summary>
    private readonly Dictionary<PrefabGUID, float> spellCooldowns = [];
    /// <summary>
    /// A reusable scratch list, needed because keys cannot be removed from cooldowns while it is
    /// being enumerated.
    /// </summary>
    private readonly List<Entity> expired = [];
    /// <summary>
    /// The four durations are in seconds. A value of 0 or less disables that category, because
    /// Apply only sets cooldowns above zero.
    /// </summary>
    private float dash = dash;
    private float defense = defense;
    private float buff = buff;
    private float ultimate = ultimate;
    private bool catalogReady;
    internal const float RecoveryRate = 100f;
    private static readonly PrefabGUID DeathKnightGroup = new(1961570821);
    private static readonly PrefabGUID DeathKnightMinion = new(1857865401);
    private const float DeathKnightCooldown = 20f;
    private const float DeathKnightDuration = 20f;
    private const float DeathKnightHealth = 50000f;
    /// <summary>
    /// Stays null until the first server update. A different SequenceNumber means a new world,
    /// whose entities make every cached entry meaningless.
    /// </summary>
    private ulong? worldSequence;
    private long nextScan;
    private static readonly string[] DefensiveGroups =
    [
        "AB_Blood_BloodRite_AbilityGroup", "AB_Chaos_Barrier_AbilityGroup",
        "AB_Chaos_Barrier_Recast_AbilityGroup", "AB_FrostBarrier_AbilityGroup",
        "AB_FrostBarrier_Recast_AbilityGroup", "AB_Frost_ColdSnap_AbilityGroup",
        "AB_Frost_IceBlockVortex_AbilityGroup", "AB_Illusion_MistTrance_AbilityGroup",
        "AB_Storm_Discharge_AbilityGroup", "AB_Storm_Discharge_SpellMod_Recast_AbilityGroup",
        "AB_Unholy_WardOfTheDamned_AbilityGroup", "AB_Unholy_WardOfTheDamned_Recast_AbilityGroup"
    ];

    private static readonly string[] BuffGroups =
    [
        "AB_Blood_BloodRage_AbilityGroup", "AB_Blood_BloodFountain_AbilityGroup",
        "AB_Blood_BloodFountain_Spellmod_Recast_AbilityGroup", "AB_Chaos_PowerSurge_AbilityGroup",
        "AB_Chaos_PowerSurge_SpellMod_Recast_AbilityGroup", "AB_Illusion_PhantomAegis_AbilityGroup",
        "AB_Illusion_PhantomAegis_Recast_AbilityGroup"
    ];

    internal void Update(World world)
    {
        if (world == null || !world.IsCreated || world.Name != "Server")
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();
        // Resetting nextScan to 0 makes the first pass in a new world run at once.
        if (worldSequence != world.SequenceNumber)
        {
            previousRates.Clear();
            cooldowns.Clear();
            spellCooldowns.Clear();
            catalogReady = false;
            worldSequence = world.SequenceNumber;
            nextScan = 0;
        }
        if (now < nextScan)
        {
            return;
        }
        // Stopwatch.Frequency / 10 ticks is 100 ms. For example, at 10,000,000 ticks per second
        // the next scan comes 1,000,000 ticks later.
        nextScan = now + Stopwatch.Frequency / 10;

        EntityManager manager = world.EntityManager;
        EntityQuery query = manager.CreateEntityQuery(
            ComponentType.ReadOnly<PlayerCharacter>(),
            ComponentType.ReadOnly<AbilityBar_Shared>(),
            ComponentType.ReadOnly<AbilityGroupSlotBuffer>());
        try
        {
            NativeArray<Entity> characters = query.ToEntityArray(Allocator.Temp);
            try
            {
                // The catalog is resolved only once players exist, and it is retried on each pass
                // until at least one name resolves.
                if (characters.Length > 0 && !catalogReady)
                {
                    ResolveCatalog(world);
                }
                foreach (Entity character in characters)
                {
                    // Characters still carrying SpawnTag, and those for which TryReadPlayerUser
                    // fails, keep their own cooldowns this pass.
                    if (!manager.HasComponent<SpawnTag>(character) && TristanEncounter.TryReadPlayerUser(manager, character, out _))
                    {
                        Apply(manager, character);
                    }
                }
            }
            finally
            {
                characters.Dispose();
            }
        }
        finally
        {
            query.Dispose();
        }

        UpdateDeathKnights(manager);
        // Entries for destroyed ability entities are pruned, so restore data is only held for
        // entities that still exist.
        foreach (Entity ability in cooldowns.Keys)
        {
            if (!manager.Exists(ability))
            {
                expired.Add(ability);
            }
        }
        foreach (Entity ability in expired)
        {
            cooldowns.Remove(ability);
        }
        expired.Clear();
    }

    private void ResolveCatalog(World world)
    {
        // Names that do not resolve are skipped. If none resolve, catalogReady stays false and
        // this runs again on the next pass.
        PrefabLookupMap prefabs = PrefabCollectionSystem.GetPrefabLookupMap(world);
        PrefabGUID defensiveGuid = default;
        foreach (string name in DefensiveGroups)
        {
            if (prefabs.TryGetPrefabGuidWithName(name, ref defensiveGuid, true))
            {
                spellCooldowns[defensiveGuid] = defense;
            }
        }

        PrefabGUID buffGuid = default;
        foreach (string name in BuffGroups)
        {
            if (prefabs.TryGetPrefabGuidWithName(name, ref buffGuid, true))
            {
                spellCooldowns[buffGuid] = buff;
            }
        }

        catalogReady = spellCooldowns.Count > 0;
    }

    private void Apply(EntityManager manager, Entity character)
    {
        AbilityBar_Shared bar = manager.GetComponentData<AbilityBar_Shared>(character);
        // The exact float comparison means a rate of 100 is left as is and not recorded. Any other
        // rate is saved before it is overwritten, including one the game changed since the last
        // pass.
        if (bar.CooldownRecoveryRate.Value != RecoveryRate)
        {
            previousRates[character] = bar.CooldownRecoveryRate.Value;
            bar.CooldownRecoveryRate._Value = RecoveryRate;
            manager.SetComponentData(character, bar);
        }

        AbilityGroupSlot slot = default;
        AbilityGroupState group = default;
        ButtonInputAction action = default;
        AbilityState data = default;
        foreach (AbilityGroupSlotBuffer buffer in manager.GetBuffer<AbilityGroupSlotBuffer>(character, true))
        {
            if (!manager.TryGetComponentData(buffer.GroupSlotEntity.GetEntityOnServer(), ref slot))
            {
                continue;
            }

            Entity state = slot.StateEntity.GetEntityOnServer();
            // Slots whose state belongs to a different character, or that have no ability state
            // buffer, are skipped.
            if (!manager.TryGetComponentData(state, ref group) ||
                group.Character.GetEntityOnServer() != character ||
                !manager.HasBuffer<AbilityStateBuffer>(state))
            {
                continue;
            }

            AbilityHelpers.TryGetButtonInputActionFromGroupSlotIndex(group.SlotIndex, out action);
            // The death knight group is matched on either the current group or the slot's base
            // group.
            bool deathKnight = group.GroupId == DeathKnightGroup ||
                buffer.BaseAbilityGroupOnSlot == DeathKnightGroup;
            foreach (AbilityStateBuffer ability in manager.GetBuffer<AbilityStateBuffer>(state, true))
            {
                Entity entity = ability.StateEntity.GetEntityOnServer();
                if (!manager.TryGetComponentData(entity, ref data))
                {
                    continue;
                }

                // The first matching rule sets the cooldown: the death knight group gets 20, the
                // special weapon slot gets ultimate, a MaxAbilityRecast slot or an ability hidden
                // from the bar gets dash, and otherwise the catalog is looked up by group and then
                // by the slot's base group. For example, a recast group missing from the catalog
                // whose base group is a defensive one gets defense.
                float seconds = deathKnight
                    ? DeathKnightCooldown
                    : action == ButtonInputAction.SpecialWeaponAbility
                        ? ultimate
                        : action == ButtonInputAction.MaxAbilityRecast ||
                          (data.AbilityTypeFlag & AbilityTypeFlag.HideFromAbilityBar) != 0
                            ? dash
                            : spellCooldowns.GetValueOrDefault(group.GroupId,
                                spellCooldowns.GetValueOrDefault(buffer.BaseAbilityGroupOnSlot));
                if (seconds > 0f)
                {
                    SetCooldown(manager, entity, seconds);
                }
            }
        }
    }

    /// <summary>
    /// Player-owned death knight minions are destroyed if their owner is dead. Otherwise they are
    /// set to die with their master rather than when the master is downed, and their max health and
    /// lifetime are fixed.
    /// </summary>
    private static void UpdateDeathKnights(EntityManager manager)
    {
        EntityQuery query = manager.CreateEntityQuery(
            ComponentType.ReadOnly<Minion>(), ComponentType.ReadOnly<PrefabGUID>(),
            ComponentType.ReadOnly<EntityOwner>(), ComponentType.ReadWrite<LifeTime>());
        Health owningHealth = default;
        Health health = default;
        try
        {
            if (query.IsEmptyIgnoreFilter)
            {
                return;
            }

            NativeArray<Entity> minions = query.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (Entity minion in minions)
                {
                    if (manager.GetComponentData<PrefabGUID>(minion) != DeathKnightMinion)
                    {
                        continue;
                    }

                    Entity owner = manager.GetComponentData<EntityOwner>(minion).Owner;
                    if (!manager.Exists(owner) || !manager.HasComponent<PlayerCharacter>(owner))
                    {
                        continue;
                    }
                    // The owner counts as dead if it has the Dead tag, or if its Health reports
                    // IsDead or a value of 0 or less.
                    if (manager.HasComponent<Dead>(owner) ||
                        (manager.TryGetComponentData(owner, ref owningHealth) &&
                        (owningHealth.IsDead || owningHealth.Value <= 0f)))
                    {
                        manager.DestroyEntity(minion);
                        continue;
                    }

                    Minion data = manager.GetComponentData<Minion>(minion);
                    if (data.MasterDeathAction != MinionMasterDeathAction.Destroy ||
                        data.TriggerMasterDeathActionOnDowned)
                    {
                        data.MasterDeathAction = MinionMasterDeathAction.Destroy;
                        data.TriggerMasterDeathActionOnDowned = false;
                        manager.SetComponentData(minion, data);
                    }

                    if (manager.TryGetComponentData(minion, ref health) &&
                        !health.IsDead && health.Value > 0f && health.MaxHealth.Value > 0f &&
                        health.MaxHealth.Value != DeathKnightHealth)
                    {
                        // Scaling keeps the health fraction. For example, max 2000 with current
                        // 1000 gives a scale of 25, so current becomes 25000 out of 50000.
                        float scale = DeathKnightHealth / health.MaxHealth.Value;
                        health.MaxHealth = new ModifiableFloat(DeathKnightHealth);
                        health.Value *= scale;
                        health.MaxRecoveryHealth *= scale;
                        manager.SetComponentData(minion, health);
                    }

                    LifeTime life = manager.GetComponentData<LifeTime>(minion);
                    if (life.Duration != DeathKnightDuration)
                    {
                        life.Duration = DeathKnightDuration;
                        manager.SetComponentData(minion, life);
                    }
                }
            }
            finally
            {
                minions.Dispose();
            }
        }
        finally
        {
            query.Dispose();
        }
    }

    /// <summary>
    /// Skips prefabs, entities without cooldown data, and abilities already holding exactly this
    /// override, so steady passes write nothing. The value written keeps ShowInteractCooldownHUD
    /// and passes true and the given seconds, which are the same fields the skip check and Clear
    /// compare.
    /// </summary>
    internal void SetCooldown(EntityManager manager, Entity ability, float seconds)
    {
        AbilityCooldownData current = default;
        if (manager.HasComponent<Prefab>(ability) ||
            !manager.TryGetComponentData(ability, ref current) ||
            (current.IgnoreCooldownModifier && current.Cooldown.Value == seconds))
        {
            return;
        }

        AbilityCooldownData original = cooldowns.TryGetValue(ability, out var cooldown)
            ? cooldown.Data
            : current;
        cooldowns[ability] = (original, seconds);
        manager.SetComponentData(ability, new AbilityCooldownData(
            current.ShowInteractCooldownHUD, true, seconds));
    }

    /// <summary>
    /// Runs only for the same world that Update tracked. An ability's original data is restored
    /// only while the override written here is still on it, and a recovery rate is restored only if
    /// it is still RecoveryRate, so values changed since then are left alone.
    /// </summary>
    internal void Clear(World world)
    {
        if (!world.IsCreated || world.SequenceNumber != worldSequence)
        {
            return;
        }

        EntityManager manager = world.EntityManager;
        AbilityCooldownData current = default;
        foreach (var cooldown in cooldowns)
        {
            Entity ability = cooldown.Key;
            (AbilityCooldownData original, float seconds) = cooldown.Value;
            if (manager.TryGetComponentData(ability, ref current) &&
                current.IgnoreCooldownModifier && current.Cooldown.Value == seconds)
            {
                manager.SetComponentData(ability, original);
            }
        }
        cooldowns.Clear();

        AbilityBar_Shared bar = default;
        foreach (var rate in previousRates)
        {
            Entity character = rate.Key;
            if (manager.TryGetComponentData(character, ref bar) &&
                bar.CooldownRecoveryRate.Value == RecoveryRate)
            {
                bar.CooldownRecoveryRate._Value = rate.Value;
                manager.SetComponentData(character, bar);
            }
        }
        previousRates.Clear();
    }
}
