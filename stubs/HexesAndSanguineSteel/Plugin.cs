// Stand-in for the weapon companion plug-in Hexes and Sanguine Steel: custom weapon stats merged onto characters as a stat buff (not the real plug-in).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace HexesAndSanguineSteel
{
    [BepInPlugin("com.hexesandsanguinesteel.server", "HexesAndSanguineSteel", "1.0.0")]
    public partial class Plugin : BasePlugin
    {
        public override void Load() { }
        public override bool Unload() => true;
    }

    // One stat a weapon gives: the modifier written onto the character.
    public sealed partial record CustomWeaponStatDef(UnitStatType StatType, ModificationType ModificationType, AttributeCapType AttributeCapType, float Value, float Modifier);

    public static partial class CustomWeaponRuntimeOverrideService
    {
        // The buff that carries a character's merged weapon stats.
        public static readonly PrefabGUID MergedStatsBuff = new(PrefabGUID.CalculateGuidHash("HexesAndSanguineSteel.MergedStats"));
        // The plug-in's custom stats per weapon prefab (none unless the host adds some).
        public static readonly Dictionary<PrefabGUID, CustomWeaponStatDef[]> Definitions = new();

        internal static World Server => World.All.FirstOrDefault(world => world.IsCreated && world.Name == "Server");

        // Writes the stats as the modifiers of the character's merged-stats buff, replacing the previous set.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyMergedStats(Entity character, IReadOnlyList<CustomWeaponStatDef> stats)
        {
            if (Server is not { } world || !world.EntityManager.Exists(character)) return;
            var manager = world.EntityManager;
            if (!manager.HasBuffer<BuffBuffer>(character)) manager.AddBuffer<BuffBuffer>(character);
            Entity buff = manager.GetBuffer<BuffBuffer>(character).FirstOrDefault(b => b.PrefabGuid == MergedStatsBuff && manager.Exists(b.Entity)).Entity;
            if (buff == Entity.Null)
            {
                buff = manager.CreateEntity();
                manager.AddComponentData(buff, MergedStatsBuff);
                manager.AddComponentData(buff, new EntityOwner { Owner = character });
                manager.AddBuffer<ModifyUnitStatBuff_DOTS>(buff);
                manager.GetBuffer<BuffBuffer>(character).Add(new BuffBuffer { PrefabGuid = MergedStatsBuff, Entity = buff });
            }
            var modifiers = manager.GetBuffer<ModifyUnitStatBuff_DOTS>(buff);
            modifiers.Clear();
            var ids = ModificationIDs.Create();
            foreach (var stat in stats)
                modifiers.Add(new ModifyUnitStatBuff_DOTS
                {
                    StatType = stat.StatType, ModificationType = stat.ModificationType, AttributeCapType = stat.AttributeCapType,
                    Value = stat.Value, Modifier = stat.Modifier, Id = ids.NewModificationId(),
                });
        }
    }

    public static partial class PlayerSpellOverrideService
    {
        // The reasons of every reapply request, in order.
        public static readonly List<string> Requests = new();

        // Re-merges the stats of every connected player's character with its equipped weapon's definitions, at once.
        public static void QueueReapplyAllOnline(string reason)
        {
            Requests.Add(reason);
            if (CustomWeaponRuntimeOverrideService.Server is not { } world) return;
            var manager = world.EntityManager;
            using var users = manager.CreateEntityQuery(ComponentType.ReadOnly<User>());
            foreach (var entity in users.ToEntityArray(Allocator.Temp))
            {
                var user = manager.GetComponentData<User>(entity);
                var character = user.LocalCharacter.GetEntityOnServer();
                if (!user.IsConnected || !manager.Exists(character)) continue;
                var weapon = manager.TryGetComponentData(character, out Equipment equipment) &&
                    manager.TryGetComponentData(equipment.WeaponSlot.SlotEntity.GetEntityOnServer(), out PrefabGUID prefab) ? prefab : default;
                CustomWeaponRuntimeOverrideService.ApplyMergedStats(character,
                    CustomWeaponRuntimeOverrideService.Definitions.GetValueOrDefault(weapon) ?? new CustomWeaponStatDef[0]);
            }
        }
    }
}
