/*
 * Checks the plug-in's player rules on a running server. These cover fixed ability cooldowns with
 * a raised recovery rate and their restoration when the world is disposed, resized death knight
 * minions, heals past the combat cap, and damage scaling for the shield and for NPC hits. A last
 * test checks a one-time clearing of flag bits that no buff holds. Helpers walk the ability bar to
 * a slot's ability entity and raise StatChangeEvents as standalone entities that the next frame
 * applies. Settings are passed to Loaded as section/key=value overrides.
 */
using GameHost;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;
using Xunit;

namespace WolfDashMechanic.Tests;

public class PlayerTests
{
    /// <summary>
    /// Ability group hashes looked up by name in the game data.
    /// </summary>
    static readonly PrefabGUID SwordPrimary = GameData.Guid("AB_Sword_Primary_AbilityGroup"), SwordQ = GameData.Guid("AB_Sword_Q_AbilityGroup"),
        SwordE = GameData.Guid("AB_Sword_E_AbilityGroup"), BloodRage = GameData.Guid("AB_Blood_BloodRage_AbilityGroup"),
        ColdSnap = GameData.Guid("AB_Frost_ColdSnap_AbilityGroup"), Barrier = GameData.Guid("AB_Chaos_Barrier_AbilityGroup"),
        Aegis = GameData.Guid("AB_Illusion_PhantomAegis_AbilityGroup"), DeathKnight = GameData.Guid("AB_Unholy_DeathKnight_AbilityGroup");

    // The ability entity behind a native slot index of the unit's bar.
    static Entity Ability(EntityManager manager, Entity unit, int index)
    {
        // Slot index to group slot entity, then to its state entity, then to the first ability
        // state; indices follow the list given to GiveAbilityBar.
        var slot = manager.GetComponentData<AbilityGroupSlot>(manager.GetBuffer<AbilityGroupSlotBuffer>(unit)[index].GroupSlotEntity.GetEntityOnServer());
        return manager.GetBuffer<AbilityStateBuffer>(slot.StateEntity.GetEntityOnServer())[0].StateEntity.GetEntityOnServer();
    }

    static AbilityCooldownData Cooldown(EntityManager manager, Entity unit, int index) =>
        manager.GetComponentData<AbilityCooldownData>(Ability(manager, unit, index));

    static float Rate(EntityManager manager, Entity unit) => manager.GetComponentData<AbilityBar_Shared>(unit).CooldownRecoveryRate.Value;

    static Entity Npc(EntityManager manager, float health)
    {
        // A bare level-60 unit with only Health, enough to serve as a damage source or target.
        var unit = manager.CreateEntity();
        manager.AddComponentData(unit, new UnitLevel { Level = new(60) });
        manager.AddComponentData(unit, new Health { Value = health, MaxHealth = new(health), MaxRecoveryHealth = health });
        return unit;
    }

    /// <summary>
    /// A positive change heals and a negative one damages; OriginalChange carries the same value.
    /// </summary>
    static void Hit(EntityManager manager, Entity source, Entity target, float change, StatChangeFlag flags = 0) =>
        manager.AddComponentData(manager.CreateEntity(), new StatChangeEvent
        {
            StatType = StatType.Health, Source = source, Entity = target, Change = change, OriginalChange = change, StatChangeFlags = (int)flags,
        });

    static float HealthOf(EntityManager manager, Entity unit) => manager.GetComponentData<Health>(unit).Value;

    // The bar of U1/U3: death knight on the dodge slot, the two catalog spells, a weapon skill on the ultimate slot
    // and a defensive spell on the recast slot.
    static Entity CooldownPlayer(Loaded host)
    {
        var player = host.Server.Join("Ana");
        // Index 3 holds the death knight, 4 and 5 the two catalog spells, 6 a repeated sword skill
        // and 7 the barrier.
        GameData.GiveAbilityBar(host.Server.World, player.Character, [SwordPrimary, SwordQ, SwordE, DeathKnight, BloodRage, ColdSnap, SwordQ, Barrier]);
        return player.Character;
    }

    [Fact]
    public void U1_FixedCooldownsByCategoryAndFastRecovery()
    {
        // The overrides set the defence and ultimate times. A rate of 100 and slot 5 at 3 show the
        // plug-in has run.
        using var host = new Loaded(false, "Cooldown/DefesaSegundos=3", "Cooldown/UltimateSegundos=12");
        var manager = host.Server.EntityManager;
        var character = CooldownPlayer(host);
        Assert.True(host.RunUntil(() => Rate(manager, character) == 100f));
        Assert.True(host.RunUntil(() => Cooldown(manager, character, 5).Cooldown.Value == 3f));

        // Slot 1 keeps 6 seconds and still takes cooldown modifiers, while slot 4, also 6, ignores
        // them. The death knight gets 20, the ultimate slot 12 from its override and the barrier
        // 2.
        Assert.Equal(6f, Cooldown(manager, character, 1).Cooldown.Value);
        Assert.False(Cooldown(manager, character, 1).IgnoreCooldownModifier);
        Assert.Equal(20f, Cooldown(manager, character, 3).Cooldown.Value);
        Assert.Equal(6f, Cooldown(manager, character, 4).Cooldown.Value);
        Assert.True(Cooldown(manager, character, 4).IgnoreCooldownModifier);
        Assert.Equal(12f, Cooldown(manager, character, 6).Cooldown.Value);
        Assert.Equal(2f, Cooldown(manager, character, 7).Cooldown.Value);
    }

    [Fact]
    public void U2_DeathKnightMinionsAreResizedAndDieWithTheirMaster()
    {
        using var host = new Loaded();
        var manager = host.Server.EntityManager;
        var player = host.Server.Join("Ana");
        // A death knight minion, owned by the player, with 8000 of 20000 health and master-death
        // handling switched off.
        var minion = manager.Instantiate(PrefabCollectionSystem.GetPrefabLookupMap(host.Server.World).GuidToEntityMap[new PrefabGUID(1857865401)]);
        manager.AddComponentData(minion, new EntityOwner { Owner = player.Character });
        manager.SetComponentData(minion, new Health { Value = 8000, MaxHealth = new(20000), MaxRecoveryHealth = 20000 });
        manager.SetComponentData(minion, new Minion { MasterDeathAction = MinionMasterDeathAction.None, TriggerMasterDeathActionOnDowned = true });

        // Once its lifetime reads 20 the resize has run. Health becomes 20000 of 50000, keeping
        // the 40% fraction, and the minion is destroyed when its master dies, not when downed.
        Assert.True(host.RunUntil(() => manager.GetComponentData<LifeTime>(minion).Duration == 20f));
        var health = manager.GetComponentData<Health>(minion);
        Assert.Equal((20000f, 50000f, 50000f), (health.Value, health.MaxHealth.Value, health.MaxRecoveryHealth));
        var data = manager.GetComponentData<Minion>(minion);
        Assert.Equal(MinionMasterDeathAction.Destroy, data.MasterDeathAction);
        Assert.False(data.TriggerMasterDeathActionOnDowned);

        // The player's death removes the minion within 2 seconds.
        player.Die();
        Assert.True(host.RunUntil(() => !manager.Exists(minion), 2));
    }

    // Reads the cooldowns while the world is being disposed: systems are destroyed after World.Dispose's prefixes ran
    // and before the entities go.
    sealed class DisposeWitness : SystemBase
    {
        internal static Func<float> Read;
        internal static float? Seen;
        /// <summary>
        /// Runs while World.Dispose destroys systems, so Seen holds the values at that moment; the
        /// test clears both statics in finally so nothing carries over.
        /// </summary>
        protected override void OnDestroy() => Seen = Read?.Invoke();
    }

    [Fact]
    public void U3_CooldownsArePutBackOnWorldDispose()
    {
        using var host = new Loaded();
        var world = host.Server.World;
        var manager = host.Server.EntityManager;
        var character = CooldownPlayer(host);
        // Without overrides, slot 5 settles at 4 seconds.
        Assert.True(host.RunUntil(() => Cooldown(manager, character, 5).Cooldown.Value == 4f));

        // Another world's dispose leaves this one's values alone.
        new World("Server").Dispose();
        Assert.Equal(4f, Cooldown(manager, character, 5).Cooldown.Value);
        Assert.Equal(100f, Rate(manager, character));

        // Packs both values into one float as cooldown plus rate times 1000, so 1010 means
        // cooldown 10 and rate 1.
        DisposeWitness.Read = () => Cooldown(manager, character, 5).Cooldown.Value + Rate(manager, character) * 1000;
        world.CreateSystemManaged<DisposeWitness>();
        try
        {
            world.Dispose();
            Assert.Equal(1010f, DisposeWitness.Seen);
        }
        finally { DisposeWitness.Read = null; DisposeWitness.Seen = null; }
    }

    [Fact]
    public void U4_PlayerHealsGoPastTheCombatCap()
    {
        using var host = new Loaded();
        var manager = host.Server.EntityManager;
        var character = host.Server.Join("Ana").Character;
        // Health 400 with a combat cap of 500 in MaxRecoveryHealth; a 300 heal reaches 700, past
        // the cap.
        manager.SetComponentData(character, new Health { Value = 400, MaxHealth = new(1000), MaxRecoveryHealth = 500 });
        Hit(manager, character, character, 300);
        host.Frame();
        Assert.Equal(700f, HealthOf(manager, character));
    }

    [Fact]
    public void U5_DamageIsHalvedWithTheShieldSlotted()
    {
        using var host = new Loaded();
        var manager = host.Server.EntityManager;
        var character = host.Server.Join("Ana").Character;
        // Aegis on the bar halves the 200 she deals, leaving the target at 900.
        GameData.GiveAbilityBar(host.Server.World, character, [SwordPrimary, SwordQ, SwordE, default, Aegis]);
        var target = Npc(manager, 1000);
        Hit(manager, character, target, -200);
        host.Frame();
        Assert.Equal(900f, HealthOf(manager, target));
    }

    [Fact]
    public void U6_NpcDamageGetsTheConfiguredBonus()
    {
        using var host = new Loaded(false, "Combate/BonusDanoPercentual=25");
        var manager = host.Server.EntityManager;
        var character = host.Server.Join("Ana").Character;
        // An NPC's 80 plus the 25% bonus makes 100, leaving 900.
        Hit(manager, Npc(manager, 1000), character, -80);
        host.Frame();
        Assert.Equal(900f, HealthOf(manager, character));
    }

    // Damage rules the job tests don't reach: a projectile of the shielded player, the player's own damage, a split
    // hit and a heal are left out of the NPC bonus; heals keep the combat cap when the setting is off.
    [Fact]
    public void CombatTuningBranches()
    {
        // Bonus set to 25%, and heals keep the combat cap.
        using var host = new Loaded(false, "Combate/BonusDanoPercentual=25", "Combate/CuraSemTetoDeCombate=false");
        var manager = host.Server.EntityManager;
        var character = host.Server.Join("Ana").Character;
        GameData.GiveAbilityBar(host.Server.World, character, [SwordPrimary, SwordQ, SwordE, default, Aegis]);
        var target = Npc(manager, 1000);
        var projectile = manager.CreateEntity();
        manager.AddComponentData(projectile, new EntityOwner { Owner = character });
        // A projectile owned by the shielded player is halved too: 200 becomes 100.
        Hit(manager, projectile, target, -200);
        host.Frame();
        Assert.Equal(900f, HealthOf(manager, target));

        var npc = Npc(manager, 1000);
        // A split hit of 80 and her own hit of 100 get no bonus: 1000 - 180 = 820.
        Hit(manager, npc, character, -80, StatChangeFlag.DamageSplit);
        Hit(manager, character, character, -100);
        host.Frame();
        Assert.Equal(820f, HealthOf(manager, character));

        manager.SetComponentData(character, new Health { Value = 400, MaxHealth = new(1000), MaxRecoveryHealth = 500 });
        // With the cap kept, 400 + 300 stops at 500.
        Hit(manager, npc, character, 300);
        host.Frame();
        Assert.Equal(500f, HealthOf(manager, character));
    }

    [Fact]
    public void U7_ValdazoLosesOnlyOrphanLocksOnceThenTheSettingTurnsOff()
    {
        // Bits 4 and 34 are set with no buff behind them; bit 25 is declared by a buff.
        const long orphan = 1L << 4 | 1L << 34, held = 1L << 25;
        using var host = new Loaded(false, "Recuperacao/CorrigirValdazo=true");
        var manager = host.Server.EntityManager;
        var character = host.Server.Join("Valdazo", 76561199498517174UL).Character;
        var flags = manager.GetComponentData<BuffableFlagState>(character);
        flags.Value._Value = orphan | held;
        manager.SetComponentData(character, flags);
        var buff = manager.CreateEntity();
        manager.AddComponentData(buff, new BuffModificationFlagData { ModificationTypes = held });
        manager.GetBuffer<BuffBuffer>(character).Add(new BuffBuffer { Entity = buff });

        // The recovery clears only the bits no buff holds, leaving exactly bit 25.
        Assert.True(host.RunUntil(() => host.Logged("VALDAZO_RECUPERADA"), 3));
        Assert.Equal(held, manager.GetComponentData<BuffableFlagState>(character).Value._Value);

        manager.DestroyEntity(buff);
        // Once the buff is gone, the recovery finishes within 9 seconds, clears the last bit and
        // writes the setting back as false in the config file.
        Assert.True(host.RunUntil(() => host.Logged("VALDAZO_RECUPERACAO_FINALIZADA movimento_e_habilidades_liberados=True"), 9));
        Assert.Equal(0L, manager.GetComponentData<BuffableFlagState>(character).Value._Value);
        Assert.Contains("CorrigirValdazo = false", File.ReadAllText(Path.Combine(host.ConfigFolder, Plugin.Id + ".cfg")));
    }
}
