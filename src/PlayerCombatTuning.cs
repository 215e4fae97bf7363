/*
 * Rewrites health StatChangeEvents on the server world before StatChangeSystem applies them.
 * BeforeStatChange reads each event, lets Apply edit a local copy, and writes the copy back only
 * when Apply reports a change. Apply tries its cases in order and stops at the first that fits:
 * lava damage to a target with the dungeon shade is zeroed, heals to players get the Heal flag
 * when fullHealing is on, damage from a player with Phantom Aegis equipped is halved, and NPC
 * damage is raised by npcBonusPercent. ResolveAttacker decides whether a damage source counts as a
 * player or an NPC by walking owner and creator links.
 */
using ProjectM;
using ProjectM.Gameplay.Systems;
using Unity.Entities;

namespace WolfDashMechanic;

/// <summary>
/// npcBonusPercent is a percentage, so 25 means 25% more damage, and zero or less turns the NPC
/// bonus off. fullHealing switches on the Heal-flag branch.
/// </summary>
internal sealed class PlayerCombatTuning(float npcBonusPercent, bool fullHealing)
{
    private readonly float npcBonusPercent = npcBonusPercent;
    private readonly bool fullHealing = fullHealing;

    internal void BeforeStatChange(StatChangeSystem system)
    {
        if (system.World.Name != "Server")
        {
            return;
        }

        EntityManager manager = system.EntityManager;
        EntityQuery stats = manager.CreateEntityQuery(ComponentType.ReadOnly<StatChangeEvent>());
        try
        {
            Unity.Collections.NativeArray<Entity> entities = stats.ToEntityArray(Unity.Collections.Allocator.Temp);
            try
            {
                foreach (Entity entity in entities)
                {
                    StatChangeEvent change = manager.GetComponentData<StatChangeEvent>(entity);
                    // GetComponentData returns a struct copy, so Apply's edits only reach the
                    // entity through the SetComponentData call that follows.
                    if (Apply(manager, ref change))
                    {
                        manager.SetComponentData(entity, change);
                    }
                }
            }
            finally
            {
                entities.Dispose();
            }
        }
        finally
        {
            stats.Dispose();
        }
    }

    /// <summary>
    /// Returns true only when it changed the event. Every stat other than Health passes through
    /// untouched.
    /// </summary>
    internal bool Apply(EntityManager manager, ref StatChangeEvent change)
    {
        if (change.StatType != StatType.Health)
        {
            return false;
        }

        // Both Change and OriginalChange are zeroed so the lava hit carries no damage in either
        // field.
        if (change.Change < 0f && change.Reason == StatChangeReason.Lava &&
            DungeonWolfScope.HasDungeonShade(manager, change.Entity))
        {
            change.Change = 0f;
            change.OriginalChange = 0f;
            return true;
        }

        // Only the flag is added. The amount stays the same, and this case returns before any
        // damage rule is checked.
        if (fullHealing && change.Change > 0f && manager.Exists(change.Entity) &&
            manager.HasComponent<PlayerCharacter>(change.Entity))
        {
            change.StatChangeFlags |= (int)StatChangeFlag.Heal;
            return true;
        }

        // From here on only damage is handled: a negative Change to an existing target from a
        // source other than the target itself. A change of exactly 0 also exits.
        if (change.Change >= 0f || !manager.Exists(change.Entity) || change.Source == change.Entity)
        {
            return false;
        }

        // The value 6 caps how many owner or creator hops are followed to find who is responsible
        // for the damage.
        Attacker attacker = ResolveAttacker(manager, change.Source, 6, out Entity attackingPlayer);
        // For example, -200 becomes -100. The rule is skipped when the attacking player is the
        // target itself, such as damage from the player's own summon, and halved hits never also
        // receive the NPC bonus.
        if (attacker == Attacker.Player && attackingPlayer != change.Entity &&
            PhantomAegis.IsEquipped(manager, attackingPlayer))
        {
            change.Change *= 0.5f;
            change.OriginalChange *= 0.5f;
            return true;
        }

        // The NPC bonus is skipped when it is disabled, when the event carries the DamageSplit
        // flag, or when the target has neither UnitLevel nor PlayerCharacter.
        if (attacker != Attacker.Npc || npcBonusPercent <= 0f ||
            (change.StatChangeFlags & (int)StatChangeFlag.DamageSplit) != 0 ||
            (!manager.HasComponent<UnitLevel>(change.Entity) && !manager.HasComponent<PlayerCharacter>(change.Entity)))
        {
            return false;
        }

        // With npcBonusPercent set to 25, the multiplier is 1.25, so a Change of -200 becomes
        // -250.
        float multiplier = 1f + (npcBonusPercent / 100f);
        change.Change *= multiplier;
        change.OriginalChange *= multiplier;
        return true;
    }

    private enum Attacker { Unknown, Player, Npc }

    /// <summary>
    /// A source that is a player returns Player directly. Otherwise the EntityOwner link is
    /// followed and then the EntityCreator link, each costing one of the remaining links, with
    /// self-references skipped. The first non-Unknown answer wins, so an Npc found through the
    /// owner beats a player reachable through the creator. When links run out or neither chain
    /// resolves, a source with both UnitLevel and Health counts as Npc. player is only non-null
    /// when the result is Player.
    /// </summary>
    private static Attacker ResolveAttacker(EntityManager manager, Entity source, int links, out Entity player)
    {
        player = Entity.Null;
        if (!manager.Exists(source))
        {
            return Attacker.Unknown;
        }

        if (manager.HasComponent<PlayerCharacter>(source))
        {
            player = source;
            return Attacker.Player;
        }

        EntityOwner owner = default;
        EntityCreator creator = default;
        if (links > 0)
        {
            if (manager.TryGetComponentData(source, ref owner) && owner.Owner != source)
            {
                Attacker attacker = ResolveAttacker(manager, owner.Owner, links - 1, out player);
                if (attacker != Attacker.Unknown)
                {
                    return attacker;
                }
            }

            if (manager.TryGetComponentData(source, ref creator))
            {
                Entity creatorEntity = creator.Creator.GetEntityOnServer();
                if (creatorEntity != source)
                {
                    Attacker attacker = ResolveAttacker(manager, creatorEntity, links - 1, out player);
                    if (attacker != Attacker.Unknown)
                    {
                        return attacker;
                    }
                }
            }
        }

        // This fallback lets an unowned creature count as an NPC attacker, while an entity missing
        // UnitLevel or Health stays Unknown.
        return manager.HasComponent<UnitLevel>(source) && manager.HasComponent<Health>(source)
            ? Attacker.Npc
            : Attacker.Unknown;
    }
}
