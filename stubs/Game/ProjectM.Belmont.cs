// Stand-in for the game's ProjectM parts used by Cristina, Belmont (+doors), Meredith's and the paladins' beams: props, doors, eyes, beam buffs, relic strikes (not the real game).
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;

namespace ProjectM.CastleBuilding
{
    public partial struct Door : IComponentData { }
    public partial struct CastleHeartConnection : IComponentData { public NetworkedEntity CastleHeartEntity; }
}

namespace ProjectM.Misc
{
    // A prop switched off while no player is near, and the tag it gets while switched off.
    public partial struct DisableWhenNoPlayersInRange : IComponentData { }
    public partial struct DisabledDueToNoPlayersInRange : IComponentData { }
}

namespace Sequencer
{
    // The interactions a prop offers (buffer element).
    public partial struct InteractAbilityBuffer : IBufferElementData { }
}

namespace ProjectM.Tiles
{
    public enum TileRotation { None }
}

namespace ProjectM
{
    public partial struct Interactable : IComponentData { public bool Disabled; }
    public partial struct DropTableBuffer : IBufferElementData { }
    public partial struct EntityCategory : IComponentData { }
    public partial struct Team : IComponentData { public int Value; }

    public partial struct ModifiableBool
    {
        public bool _Value;
        public ModifiableBool(bool value) { _Value = value; }
    }

    public partial struct ModifiablePrefabGUID
    {
        public PrefabGUID _Value;
        public ModifiablePrefabGUID(PrefabGUID value) { _Value = value; }
    }

    public partial struct FactionReference : IComponentData { public ModifiablePrefabGUID FactionGuid; }
    public partial struct Aggroable : IComponentData { public ModifiableBool Value; }
    public partial struct AggroConsumer { public ModifiableBool Active; }
    public partial struct CanPreventDisableWhenNoPlayersInRange : IComponentData { public ModifiableBool CanDisable; }
    public partial struct MoveEntity : IComponentData { }
    public partial struct SnapToHeight : IComponentData { }
    public partial struct TargetDirection : IComponentData { public float3 Direction, AimDirection; }

    // Beam buff parts that the paladin beam strips.
    public partial struct ModifyRotation : IComponentData { }
    public partial struct DestroyOnManualInterrupt : IComponentData { }
    public partial struct CreateGameplayEventsOnAbilityImpaired : IComponentData { }
    public partial struct RemoveBuffOnGameplayEvent : IBufferElementData { }
    public partial struct RemoveBuffOnGameplayEventEntry : IBufferElementData { }
    public partial struct DestroyOnGameplayEvent : IBufferElementData { }
    public partial struct LimitAbilityPriorityBuff : IComponentData { }

    public partial struct TilePosition
    {
        public Tiles.TileRotation TileRotation;

        public TilePosition(int2 tile, float height, Tiles.TileRotation rotation)
        {
            Tile = tile;
            CompressedHeight = Tiles.TileLayerUtility.GetHeightLevel(height);
            TileRotation = rotation;
        }
    }

    // Raised when a cast's pre-cast ends (the ability is released).
    public partial struct AbilityPreCastFinishedEvent : IComponentData { public Entity Character, AbilityGroup, Ability; }
    public partial struct AbilityGroupState : IComponentData { public int SlotIndex; }
    public partial struct EntityInput { public float3 AimPositionPlane, AimDirection; }
    // The ability the bar is casting right now.
    public partial struct AbilityBar_Shared { public NetworkedEntity CastAbility; }

    public partial struct PrefabLookupMap
    {
        // The prefab's asset name from the prefab table.
        public bool TryGetName(PrefabGUID guid, out string name)
        {
            name = AssetDataLookup != null && AssetDataLookup.TryGetValue(guid, out PrefabAssetData data) ? data.AssetName.ToString() : null;
            return !string.IsNullOrEmpty(name);
        }
    }
}
