// Stand-in for the game's ProjectM parts used by player cooldowns, combat tuning, equipment, weapon slots and chat commands (not the real game).
using System;
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM
{
    public partial struct PlayerCharacter { public FixedString64Bytes Name; }

    public partial struct AbilityBar_Shared
    {
        public ModifiableFloat CooldownRecoveryRate;
        public bool IsCasting() => SyncedIsCasting;
    }

    public partial struct AbilityGroupSlot { public ModifiablePrefabGUID GroupGuid; }
    public partial struct AbilityGroupState { public NetworkedEntity Character; public PrefabGUID GroupId; }
    public partial struct AbilityState { public AbilityTypeFlag AbilityTypeFlag; }

    [Flags]
    public enum AbilityTypeFlag { None = 0, HideFromAbilityBar = 1, HasTeleportData = 2 }

    public partial struct AbilityCooldownData : IComponentData
    {
        public bool ShowInteractCooldownHUD;
        public bool IgnoreCooldownModifier;
        public ModifiableFloat Cooldown;

        public AbilityCooldownData(bool showInteractCooldownHUD, bool ignoreCooldownModifier, float cooldown)
        {
            ShowInteractCooldownHUD = showInteractCooldownHUD;
            IgnoreCooldownModifier = ignoreCooldownModifier;
            Cooldown = new ModifiableFloat(cooldown);
        }
    }

    // The input behind an ability group slot; the three AbilityGroup names are the primary attack and the two weapon skills.
    [Flags]
    public enum ButtonInputAction
    {
        None = 0,
        Primary = 1 << 0, AbilityGroup1 = Primary,
        Weapon1 = 1 << 1, AbilityGroup2 = Weapon1,
        Weapon2 = 1 << 2, AbilityGroup3 = Weapon2,
        Dodge = 1 << 3,
        Weapon4 = 1 << 4,
        Weapon6 = 1 << 5,
        SpecialWeaponAbility = 1 << 6,
        MaxAbilityRecast = 1 << 7,
    }

    public static partial class AbilityHelpers
    {
        // The native group slot index of each input is its position here.
        static readonly ButtonInputAction[] Slots =
        {
            ButtonInputAction.Primary, ButtonInputAction.Weapon1, ButtonInputAction.Weapon2, ButtonInputAction.Dodge,
            ButtonInputAction.Weapon4, ButtonInputAction.Weapon6, ButtonInputAction.SpecialWeaponAbility, ButtonInputAction.MaxAbilityRecast,
        };

        public static bool TryGetButtonInputActionFromGroupSlotIndex(int index, out ButtonInputAction action)
        {
            action = (uint)index < (uint)Slots.Length ? Slots[index] : ButtonInputAction.None;
            return action != ButtonInputAction.None;
        }

        public static bool TryGetGroupSlotIndexFromInputFlag(ButtonInputAction action, out int index)
        {
            index = Array.IndexOf(Slots, action);
            return index >= 0;
        }
    }

    public enum MinionMasterDeathAction { None, Destroy }
    public partial struct Minion : IComponentData
    {
        public MinionMasterDeathAction MasterDeathAction;
        public bool TriggerMasterDeathActionOnDowned;
    }

    public partial struct EntityCreator : IComponentData { public NetworkedEntity Creator; }

    public partial struct AbsorbBuff : IComponentData { public float AbsorbCap; }

    // Unit stats are not modelled, so a spawned shield keeps the cap it was made with.
    public partial class MultiplyAbsorbCapByUnitStatsSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }

    public enum SetupWorldState { None, Complete }

    public partial class ServerBootstrapSystem
    {
        // Set by the host once the world has loaded.
        public bool _LoadingSuccessful;
        public SetupWorldState _SetupWorldState;
    }

    public enum AttributeCapType { }

    public partial struct ModifyUnitStatBuff_DOTS { public AttributeCapType AttributeCapType; }

    public partial struct EquipmentSlot { public NetworkedEntity SlotEntity; }
    public partial struct Equipment : IComponentData { public EquipmentSlot WeaponSlot; }

    public enum EquipmentType { None, Weapon }
    public enum WeaponType { None, Fists, Sword }

    // On an item prefab: what it is, and the buff it gives while equipped.
    public partial struct EquippableData : IComponentData
    {
        public EquipmentType EquipmentType;
        public WeaponType WeaponType;
        public PrefabGUID BuffGuid;
    }

    // On a weapon buff prefab: the ability group it puts on a native group slot index.
    public partial struct ReplaceAbilityOnSlotBuff : IBufferElementData
    {
        public PrefabGUID NewGroupId;
        public int Slot;
    }

    public partial struct UnlockedSpellBookAbility : IBufferElementData { public PrefabGUID Ability; }

    // Presence tags on ability group prefabs.
    public partial struct AbilityGroupInfo : IComponentData { }
    public partial struct WeaponAbilityData : IComponentData { }

    public static partial class ProgressionUtility
    {
        // Progression lives on the user: a user is its own progression entity, a character uses its user's.
        public static bool TryGetProgressionEntity(EntityManager manager, Entity holder, out Entity progression)
        {
            progression = manager.HasComponent<User>(holder) ? holder
                : manager.TryGetComponentData(holder, out PlayerCharacter character) && manager.HasComponent<User>(character.UserEntity) ? character.UserEntity
                : Entity.Null;
            return progression != Entity.Null;
        }
    }

    public static partial class InventoryUtilities
    {
        public static int GetItemAmount(EntityManager manager, Entity inventory, PrefabGUID item, Il2CppSystem.Nullable_Unboxed<int> slot)
        {
            int amount = 0;
            if (manager.HasBuffer<InventoryBuffer>(inventory))
                foreach (var stack in manager.GetBuffer<InventoryBuffer>(inventory))
                    if (stack.ItemType == item) amount += stack.Amount;
            return amount;
        }
    }

    public partial struct PrefabLookupMap
    {
        public bool IsCreated => GuidToEntityMap != null;

        // The prefab's asset name, or null when the table has none.
        public string GetName(PrefabGUID guid) => TryGetName(guid, out var name) ? name : null;
    }

    // Delivers the chat messages that players sent this frame as local chat, consuming each message event.
    public partial class ChatMessageSystem : SystemBase
    {
        public EntityQuery __query_661171423_0;

        protected override void OnCreate() =>
            __query_661171423_0 = GetEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<FromCharacter>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var manager = EntityManager;
            foreach (var entity in __query_661171423_0.ToEntityArray(Allocator.Temp))
            {
                var message = manager.GetComponentData<ChatMessageEvent>(entity);
                manager.AddComponentData(manager.CreateEntity(), new ChatMessageServerEvent { MessageType = ServerChatMessageType.Local, MessageText = message.MessageText });
                manager.DestroyEntity(entity);
            }
        }
    }
}

namespace ProjectM.Network
{
    public partial struct User { public ulong PlatformId; }

    public enum ChatMessageType { Local }
    public partial struct NetworkId { }

    // A chat line a player sent, and who sent it.
    public partial struct ChatMessageEvent : IComponentData
    {
        public ChatMessageType MessageType;
        public FixedString512Bytes MessageText;
    }

    public partial struct FromCharacter : IComponentData { public Entity Character; public Entity User; }
}

namespace ProjectM.Gameplay.Systems
{
    // Applies this frame's pending health changes to their targets and consumes the events. A heal stops at the
    // recoverable health unless flagged Heal (then at max health); damage kills only with CanKill, else leaves 1.
    // Each damage applied leaves a DamageTakenEvent until the next update.
    public partial class StatChangeSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var manager = EntityManager;
            foreach (var old in _DamageTakenEventQuery.ToEntityArray(Allocator.Temp)) manager.DestroyEntity(old);
            using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<StatChangeEvent>());
            foreach (var entity in query.ToEntityArray(Allocator.Temp))
            {
                var change = manager.GetComponentData<StatChangeEvent>(entity);
                manager.DestroyEntity(entity);
                if (change.StatType != StatType.Health || !manager.TryGetComponentData(change.Entity, out Health health) || health.IsDead) continue;
                bool heal = (change.StatChangeFlags & (int)StatChangeFlag.Heal) != 0;
                bool canKill = (change.StatChangeFlags & (int)StatChangeFlag.CanKill) != 0;
                float top = Math.Max(health.Value, heal ? health.MaxHealth.Value : Math.Min(health.MaxRecoveryHealth, health.MaxHealth.Value));
                float value = Math.Min(health.Value + change.Change, top);
                if (change.Change < 0f) manager.AddComponentData(manager.CreateEntity(), new DamageTakenEvent { Entity = change.Entity, Source = change.Source });
                if (value <= 0f && canKill)
                {
                    StatChangeUtility.KillEntity(manager, change.Entity, change.Source, World.Time.ElapsedTime, change.Reason, true);
                    continue;
                }
                health.Value = change.Change < 0f ? Math.Max(value, Math.Min(1f, health.Value)) : value;
                manager.SetComponentData(change.Entity, health);
            }
        }
    }
}
