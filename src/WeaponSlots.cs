/*
 * Reads a player's equipped weapon, ability group slots and unlocked spells from ECS data, on
 * either server or client. In each method the server flag chooses GetEntityOnServer over
 * GetSyncedEntityOrNull for networked references. Inputs maps UI slots 0–2 to three ability-group
 * buttons. TryGetNativeSlot and CollectWeaponSkills both use it, so they only deal with those
 * three groups. CollectWeaponSkills and CollectSpells add into a caller-owned HashSet, so repeated
 * entries collapse.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;

namespace WolfDashMechanic;
internal static class WeaponSlots
{
    internal const string Command = ".wolfweapon ";
    internal const int Count = 3;
    private static readonly ButtonInputAction[] Inputs = [ButtonInputAction.AbilityGroup1, ButtonInputAction.AbilityGroup2, ButtonInputAction.AbilityGroup3];
    /// <summary>
    /// uiSlot indexes Inputs directly, so any value outside 0..2 throws instead of returning false.
    /// </summary>
    internal static bool TryGetNativeSlot(int uiSlot, out int nativeSlot) => AbilityHelpers.TryGetGroupSlotIndexFromInputFlag(Inputs[uiSlot], out nativeSlot);
    internal static bool TryReadWeapon(EntityManager manager, PrefabLookupMap map, Entity player, bool server, out Entity item, out PrefabGUID prefab, out EquippableData data)
    {
        item = Entity.Null;
        prefab = default;
        data = default;
        if (!manager.TryGetComponentData(player, out Equipment equipment)) return false;
        EquipmentSlot slot = equipment.WeaponSlot;
        item = server ? slot.SlotEntity.GetEntityOnServer() : slot.SlotEntity.GetSyncedEntityOrNull();
        // Succeeds only if the item's prefab resolves to a template whose EquippableData is of
        // type Weapon. The out values can be partly filled when false is returned.
        bool isWeapon = item != Entity.Null && manager.TryGetComponentData(item, out prefab) &&
            map.GuidToEntityMap.TryGetValue(prefab, out Entity template) && manager.TryGetComponentData(template, out data) &&
            data.EquipmentType == EquipmentType.Weapon;
        // Fists and None weapon types are rejected even though they pass the equipment check.
        return isWeapon &&
            data.WeaponType is not (WeaponType.None or WeaponType.Fists);
    }
    internal static PrefabGUID ReadSlot(EntityManager manager, Entity player, int index, bool server, out Entity slotEntity)
    {
        slotEntity = Entity.Null;
        if (!manager.HasBuffer<AbilityGroupSlotBuffer>(player)) return default;
        DynamicBuffer<AbilityGroupSlotBuffer> buffer = manager.GetBuffer<AbilityGroupSlotBuffer>(player, true);
        // The unsigned cast rejects negative indexes in the same comparison as indexes that are
        // too large.
        if ((uint)index >= (uint)buffer.Length) return default;
        NetworkedEntity networked = buffer[index].GroupSlotEntity;
        slotEntity = server ? networked.GetEntityOnServer() : networked.GetSyncedEntityOrNull();
        if (!manager.TryGetComponentData(slotEntity, out AbilityGroupSlot slot)) return default;
        Entity state = server ? slot.StateEntity.GetEntityOnServer() : slot.StateEntity.GetSyncedEntityOrNull();
        // The live state's GroupId is preferred; the slot's own GroupGuid is the fallback when no
        // state entity is readable.
        return manager.TryGetComponentData(state, out AbilityGroupState data) ? data.GroupId : slot.GroupGuid._Value;
    }
    internal static void CollectWeaponSkills(EntityManager manager, PrefabLookupMap map, EquippableData weapon, HashSet<PrefabGUID> skills)
    {
        if (!map.GuidToEntityMap.TryGetValue(weapon.BuffGuid, out Entity buff) || !manager.HasBuffer<ReplaceAbilityOnSlotBuff>(buff)) return;
        // Keeps only nonzero replacement groups whose slot maps to one of the three Inputs
        // buttons.
        foreach (ReplaceAbilityOnSlotBuff replacement in manager.GetBuffer<ReplaceAbilityOnSlotBuff>(buff, true))
            if (replacement.NewGroupId.GuidHash != 0 && AbilityHelpers.TryGetButtonInputActionFromGroupSlotIndex(replacement.Slot, out ButtonInputAction input) && Array.IndexOf(Inputs, input) >= 0)
                    skills.Add(replacement.NewGroupId);
    }
    internal static void CollectSpells(EntityManager manager, Entity holder, HashSet<PrefabGUID> spells)
    {
        // The progression entity is read first. It is skipped when it is the holder itself, so the
        // same buffer is not read twice.
        if (ProgressionUtility.TryGetProgressionEntity(manager, holder, out Entity progression) && progression != holder) ReadSpells(manager, progression, spells);
        ReadSpells(manager, holder, spells);
    }
    private static void ReadSpells(EntityManager manager, Entity holder, HashSet<PrefabGUID> spells)
    {
        if (!manager.HasBuffer<UnlockedSpellBookAbility>(holder)) return;
        foreach (UnlockedSpellBookAbility spell in manager.GetBuffer<UnlockedSpellBookAbility>(holder, true))
            if (spell.Ability.GuidHash != 0) spells.Add(spell.Ability);
    }
}
