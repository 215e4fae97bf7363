/*
 * Raises a boss's maximum health in one of two ways: through a MaxHealth modifier on its marker
 * buff, or by writing the Health component directly. TrySetNativeModifier returns false when the
 * script mapper or the buff cannot be found. SetLevel writes only when the level differs.
 */
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Scripting;
using Stunlock.Core;
using System;
using Unity.Collections;
using Unity.Entities;

namespace WolfDashMechanic;

// Sets a boss's maximum health through the stat modifier of its Uriel unit marker buff,
// or directly on its Health component, and adjusts its level.
internal static class DungeonBossHealth
{
    private static readonly PrefabGUID UrielUnitMarker = new(-1954355403);

    internal static bool TrySetNativeModifier(World world, Entity boss, int maximum)
    {
        if (world.GetExistingSystemManaged<ServerScriptMapper>() is not { } mapper ||
            !mapper.GetServerGameManager().TryGetBuff(boss, UrielUnitMarker.ToIdentifier(), out Entity buff))
            return false;
        EntityManager manager = world.EntityManager;
        var buffer = manager.HasBuffer<ModifyUnitStatBuff_DOTS>(buff)
            ? manager.GetBuffer<ModifyUnitStatBuff_DOTS>(buff)
            : manager.AddBuffer<ModifyUnitStatBuff_DOTS>(buff);
        // Walks backwards so RemoveAt does not skip entries; it drops every MaxHealth modifier, so
        // repeated calls leave exactly one.
        for (int index = buffer.Length - 1; index >= 0; index--)
            if (buffer[index].StatType == UnitStatType.MaxHealth) buffer.RemoveAt(index);
        buffer.Add(new ModifyUnitStatBuff_DOTS
        {
            StatType = UnitStatType.MaxHealth,
            ModificationType = ModificationType.Add,
            Value = maximum,
            Modifier = 1,
            Id = ModificationIDs.Create().NewModificationId()
        });
        return true;
    }

    internal static void SetHealth(EntityManager manager, Entity boss, Health health, int maximum, bool fill)
    {
        health.MaxHealth = new ModifiableFloat(maximum);
        // Without fill, current health is clamped into the new range: with a maximum of 5000, a
        // value of 8000 becomes 5000. Recovery health is then kept between that value and the
        // maximum.
        health.Value = fill ? maximum : Math.Clamp(health.Value, 0f, maximum);
        health.MaxRecoveryHealth = fill ? maximum : Math.Clamp(health.MaxRecoveryHealth, health.Value, maximum);
        manager.SetComponentData(boss, health);
    }

    internal static void SetLevel(EntityManager manager, Entity boss, int level)
    {
        // A level of zero or below, or a boss without UnitLevel, leaves the level untouched.
        if (level > 0 && manager.TryGetComponentData(boss, out UnitLevel unitLevel) && unitLevel.Level.Value != level)
        {
            unitLevel.Level._Value = level;
            manager.SetComponentData(boss, unitLevel);
        }
    }
}
