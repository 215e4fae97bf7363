/*
 * Tracks one client ECS world at a time and gives the weapon panel its access to the game.
 * Adopting a world creates a query for the local user and a persistent GameObject that hosts a
 * WeaponSlotsPanel bound back to this instance. TryRead resolves the entity manager, user,
 * character and prefab lookup map on every call; Send builds on it to post a chat command. The
 * icon readers cache sprites by ability id from the ability bar and spellbook systems, and the
 * panel looks them up through ReadNativeIcon. Observe and WorldClosing both go through Clear,
 * which tears down the root, the icon cache and the query.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Entities;
using Object = UnityEngine.Object;

namespace WolfDashMechanic;

internal sealed class WeaponSlotsClient
{
    /// <summary>
    /// Null when no world is tracked; worlds are matched by SequenceNumber, not by reference.
    /// </summary>
    private World? world;
    private UnityEngine.GameObject? root;
    /// <summary>
    /// Valid only while a world is set; Clear disposes it.
    /// </summary>
    private EntityQuery userQuery;
    /// <summary>
    /// Keyed by ability id; a later entry for the same id overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<PrefabGUID, UnityEngine.Sprite> nativeIcons = new();

    /// <summary>
    /// Static flag that the panel toggles and checks in both Update and OnGUI.
    /// </summary>
    internal static bool IsOpen { get; set; }

    internal void Observe(World candidate)
    {
        if (!candidate.IsCreated || !candidate.Name.StartsWith("Client", StringComparison.Ordinal))
        {
            return;
        }
        // Seeing the tracked world again is a no-op, so no second root or query is created.
        if (world is not null && world.SequenceNumber == candidate.SequenceNumber)
        {
            return;
        }

        // Releases the previous world's root and query before new ones replace them.
        Clear();
        world = candidate;
        userQuery = candidate.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<LocalUser>());
        root = new UnityEngine.GameObject("WolfDashMechanic.WeaponSlots");
        Object.DontDestroyOnLoad(root);
        root.AddComponent<WeaponSlotsPanel>().Bind(this);
    }

    internal bool TryRead(out EntityManager manager, out Entity user, out Entity player, out PrefabLookupMap map)
    {
        manager = default;
        user = player = Entity.Null;
        map = default;
        // Fails when there is no live world or no single LocalUser entity. On failure the out
        // values keep their defaults.
        if (world is not { IsCreated: true } || !userQuery.TryGetSingletonEntity<LocalUser>(out user))
        {
            return false;
        }
        manager = world.EntityManager;
        if (!manager.TryGetComponentData(user, out User data))
        {
            return false;
        }

        // The character can be Entity.Null until it syncs; the Exists check below rejects that
        // case.
        player = data.LocalCharacter.GetSyncedEntityOrNull();
        map = PrefabCollectionSystem.GetPrefabLookupMap(world);
        return map.IsCreated && manager.Exists(player);
    }

    internal void Send(int slot, PrefabGUID group, PrefabGUID weapon)
    {
        if (!TryRead(out EntityManager manager, out _, out _, out _))
        {
            return;
        }
        // With slot 1, group hash 123 and weapon hash 456 this sends ".wolfweapon 1 123 456".
        // Invariant formatting keeps the numbers culture-independent. A default group sends hash
        // 0.
        ChatHelper.SendChatMessageOfType(manager,
            FormattableString.Invariant($".wolfweapon {slot} {group.GuidHash} {weapon.GuidHash}"),
            ChatMessageType.Local, new NetworkId());
    }

    internal void ReadBarIcons(AbilityBarParentBinderSystem system)
    {
        var entries = system.Entries;
        if (entries is null)
        {
            return;
        }
        for (var i = 0; i < entries.Count; i++)
        {
            RememberIcon(entries[i]);
        }
    }

    internal void ReadSpellbookIcons(SpellbookMenuMapperSystem system)
    {
        var groups = system._AbilityDatas;
        if (groups is null)
        {
            return;
        }
        for (var g = 0; g < groups.Count; g++)
        {
            var entries = groups[g];
            if (entries is null)
            {
                continue;
            }
            for (var i = 0; i < entries.Count; i++)
            {
                RememberIcon(entries[i].AbilityData);
            }
        }
    }

    private void RememberIcon(AbilityBarEntry.Data data)
    {
        try
        {
            // Skips empty ids and dead sprites. WasCollected catches a released managed wrapper,
            // and Unity's overloaded != catches a destroyed native object.
            if (data.AbilityId.GuidHash != 0 && data.Icon is { } icon && !icon.WasCollected && icon != null)
            {
                nativeIcons[data.AbilityId] = icon;
            }
        }
        catch (Il2CppInterop.Runtime.ObjectCollectedException)
        {
            // Ignore sprites released by the client's UI cache between capture and reuse.
        }
    }

    /// <summary>
    /// Liveness is checked again because a cached sprite can die after caching. A dead entry
    /// returns null but stays in the cache.
    /// </summary>
    internal UnityEngine.Sprite? ReadNativeIcon(PrefabGUID group) =>
        nativeIcons.TryGetValue(group, out var icon) && icon is not null && !icon.WasCollected && icon != null
            ? icon : null;

    internal void WorldClosing(World closing)
    {
        if (world is not null && world.SequenceNumber == closing.SequenceNumber)
        {
            Clear();
        }
    }

    internal void Clear()
    {
        if (root != null)
        {
            root.GetComponent<WeaponSlotsPanel>()?.Close();
            Object.Destroy(root);
        }
        root = null;
        nativeIcons.Clear();
        // Disposal is skipped when the world was already destroyed.
        if (world is not null && world.IsCreated)
        {
            userQuery.Dispose();
        }
        world = null;
    }
}
