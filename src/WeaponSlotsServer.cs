using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace WolfDashMechanic;
/// <summary>
/// Server side of ".wolfweapon &lt;uiSlot&gt; &lt;groupHash&gt; &lt;weaponHash&gt;" sent by the F7 panel. It puts an
/// offered ability group on a weapon slot, keeps it per user, weapon and native slot, and writes it
/// back when the game puts another group there. Group 0 restores the slot's original group.
/// </summary>
internal sealed class WeaponSlotsServer(ManualLogSource log)
{
    /// <summary>
    /// Indexed by UI slot, as in the panel: primary attack, Q, E.
    /// </summary>
    private static readonly string[] SlotNames = ["Ataque", "Q", "E"];
    /// <summary>
    /// The group written and the group the game had on the slot before it. Clear and reset write
    /// the original back only while the slot still holds the written group.
    /// </summary>
    private readonly Dictionary<(Entity User, PrefabGUID Weapon, int Slot), (PrefabGUID Group, PrefabGUID Original)> kept = [];
    /// <summary>
    /// Sequence number of the server world whose entities the keys name.
    /// </summary>
    private ulong? worldSequence;
    private long nextScan;

    internal void ReadChat(ChatMessageSystem system)
    {
        if (system.World.Name != "Server" || system.__query_661171423_0.IsEmptyIgnoreFilter) return;
        // Entities of another world instance mean nothing here, so its assignments are dropped.
        if (worldSequence != system.World.SequenceNumber) { kept.Clear(); worldSequence = system.World.SequenceNumber; }
        EntityManager manager = system.EntityManager;
        using NativeArray<Entity> messages = system.__query_661171423_0.ToEntityArray(Allocator.Temp);
        foreach (Entity entity in messages)
        {
            string text = manager.GetComponentData<ChatMessageEvent>(entity).MessageText.ToString();
            // Same sender check as WeaponEnchantments: the character's user must be the sender.
            if (text.StartsWith(WeaponSlots.Command, StringComparison.Ordinal) &&
                manager.TryGetComponentData(entity, out FromCharacter from) &&
                TristanEncounter.TryReadPlayerUser(manager, from.Character, out Entity user) &&
                user == from.User)
                try
                {
                    FixedString512Bytes reply = new($"[Habilidades da arma] {Change(system.World, from.Character, user, text)}");
                    ServerChatUtils.SendSystemMessageToClient(manager, manager.GetComponentData<User>(user), ref reply);
                }
                catch (Exception ex) { log.LogWarning($"ARMA_SLOTS: {ex}"); }
                finally { manager.DestroyEntity(entity); }
        }
    }

    private string Change(World world, Entity character, Entity user, string text)
    {
        string[] parts = text[WeaponSlots.Command.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int groupHash) ||
            !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int weaponHash)) return "Comando inválido.";
        // Checked first because TryGetNativeSlot throws for any slot outside 0..Count-1.
        if ((uint)slot >= WeaponSlots.Count || !WeaponSlots.TryGetNativeSlot(slot, out int native)) return "Slot inválido.";
        EntityManager manager = world.EntityManager;
        PrefabLookupMap map = PrefabCollectionSystem.GetPrefabLookupMap(world);
        // A request made for another weapon than the equipped one is stale.
        if (!WeaponSlots.TryReadWeapon(manager, map, character, true, out _, out PrefabGUID weapon, out EquippableData data) || weapon.GuidHash != weaponHash)
            return "Equipe a arma mostrada no painel e tente de novo.";
        var key = (user, weapon, native);
        PrefabGUID current = WeaponSlots.ReadSlot(manager, character, native, true, out _);
        if (groupHash == 0)
        {
            if (kept.Remove(key, out var old) && current == old.Group) Write(manager, character, native, old.Original);
            return $"Slot {SlotNames[slot]} restaurado.";
        }
        var group = new PrefabGUID(groupHash);
        if (!Offered(manager, map, user, character, data, group)) return "Essa habilidade não está disponível para você.";
        // While the slot still holds the kept group, the original from before it stays the one to
        // restore.
        PrefabGUID original = kept.TryGetValue(key, out var previous) && previous.Group == current ? previous.Original : current;
        if (!Write(manager, character, native, group)) return "Esse slot não está disponível agora.";
        kept[key] = (group, original);
        return $"Slot {SlotNames[slot]} alterado.";
    }

    /// <summary>
    /// The server reading of what the panel lists: known spells, the weapon's skills and the weapon
    /// abilities now on the three slots, each only with AbilityGroupInfo on its prefab.
    /// </summary>
    private static bool Offered(EntityManager manager, PrefabLookupMap map, Entity user, Entity character, EquippableData weapon, PrefabGUID group)
    {
        var offered = new HashSet<PrefabGUID>();
        WeaponSlots.CollectSpells(manager, user, offered);
        WeaponSlots.CollectSpells(manager, character, offered);
        WeaponSlots.CollectWeaponSkills(manager, map, weapon, offered);
        for (int i = 0; i < WeaponSlots.Count; i++)
            if (WeaponSlots.TryGetNativeSlot(i, out int native) && WeaponSlots.ReadSlot(manager, character, native, true, out _) is var id &&
                map.GuidToEntityMap.TryGetValue(id, out Entity skill) && manager.HasComponent<WeaponAbilityData>(skill))
                offered.Add(id);
        return offered.Contains(group) && map.GuidToEntityMap.TryGetValue(group, out Entity prefab) && manager.HasComponent<AbilityGroupInfo>(prefab);
    }

    /// <summary>
    /// Writes where ReadSlot reads: the state entity's GroupId, or the slot's GroupGuid when the
    /// slot has no state. False when the slot can't be resolved.
    /// </summary>
    private static bool Write(EntityManager manager, Entity character, int native, PrefabGUID group)
    {
        WeaponSlots.ReadSlot(manager, character, native, true, out Entity slotEntity);
        if (!manager.TryGetComponentData(slotEntity, out AbilityGroupSlot slot)) return false;
        Entity state = slot.StateEntity.GetEntityOnServer();
        if (manager.TryGetComponentData(state, out AbilityGroupState data))
        {
            data.GroupId = group;
            manager.SetComponentData(state, data);
        }
        else
        {
            slot.GroupGuid._Value = group;
            manager.SetComponentData(slotEntity, slot);
        }
        return true;
    }

    /// <summary>
    /// The user's character, when it still has that weapon equipped.
    /// </summary>
    private static bool TryReadCharacter(EntityManager manager, PrefabLookupMap map, Entity user, PrefabGUID weapon, out Entity character)
    {
        character = manager.TryGetComponentData(user, out User data) ? data.LocalCharacter.GetEntityOnServer() : Entity.Null;
        return WeaponSlots.TryReadWeapon(manager, map, character, true, out _, out PrefabGUID prefab, out _) && prefab == weapon;
    }

    internal void Update(World world)
    {
        // Only the server world the assignments belong to.
        if (kept.Count == 0 || !world.IsCreated || world.SequenceNumber != worldSequence) return;
        long now = Stopwatch.GetTimestamp();
        if (now < nextScan) return;
        // Frequency / 10 ticks is 100 ms.
        nextScan = now + Stopwatch.Frequency / 10;
        EntityManager manager = world.EntityManager;
        PrefabLookupMap map = PrefabCollectionSystem.GetPrefabLookupMap(world);
        // A snapshot, because rewriting an entry records the game's group as the new original.
        foreach (var ((user, weapon, slot), (group, _)) in kept.ToArray())
            if (TryReadCharacter(manager, map, user, weapon, out Entity character) &&
                WeaponSlots.ReadSlot(manager, character, slot, true, out _) is var current && current != group &&
                Write(manager, character, slot, group))
                kept[(user, weapon, slot)] = (group, current);
    }

    /// <summary>
    /// Acts only on the world the assignments belong to. Slots changed by something else since
    /// they were written are kept.
    /// </summary>
    internal void Clear(World world)
    {
        if (!world.IsCreated || world.SequenceNumber != worldSequence) return;
        EntityManager manager = world.EntityManager;
        PrefabLookupMap map = PrefabCollectionSystem.GetPrefabLookupMap(world);
        foreach (var ((user, weapon, slot), (group, original)) in kept)
            if (TryReadCharacter(manager, map, user, weapon, out Entity character) &&
                WeaponSlots.ReadSlot(manager, character, slot, true, out _) == group)
                Write(manager, character, slot, original);
        kept.Clear();
        worldSequence = null;
    }
}
