/*
 * Drives a server host with the dungeon plug-in loaded and checks its behaviour through two
 * things: the log lines it writes and the ECS component state of bosses, players and chests. The
 * static helpers share one pattern. `Started` boots a host and waits for a registration line.
 * `Units` and `Unit` find entities by prefab hash. `Hit` and `Kill` queue damage or death, which
 * only takes effect after the host runs a frame. `Chest` and `Count` read reward inventories.
 * `Runs` reaches into the event service's private run table so tests can check which plots have an
 * active run.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using GameHost;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Uriel.Services;
using Xunit;

namespace WolfDashMechanic.Tests;

public class DungeonTests
{
    /// <summary>
    /// Prefab hashes compared against `PrefabGUID.GuidHash` in `Units`, so each name only selects
    /// entities whose prefab carries exactly this hash.
    /// </summary>
    const int Wolf = -1905691330, Kriig = -1365931036, Meredith = 850622034, Cristina = -99012450,
        Angel = -1737346940, Belmont = 336560131, Paladin = 1728773109;
    /// <summary>
    /// Tile coordinates matched exactly against `TilePosition.Tile` by `Chest`, so each must belong
    /// to exactly one inventory owner.
    /// </summary>
    static readonly int2 MeredithChest = new(2355, 3042), AngelChest = new(3312, 5024), BelmontChest = new(4151, 5465);

    // The server with the dungeons started by the plug-in and every boss of the three plots spawned.
    static Loaded Started(params string[] settings)
    {
        // Each setting is a "Section/Key=value" string, as the tests below pass them.
        var host = new Loaded(false, settings);
        // Tests treat this log line as the point where bosses are spawned and registered.
        // `RunUntil` returns false instead of throwing when it gives up, hence the assert.
        Assert.True(host.RunUntil(() => host.Logged("BELMONT_REGISTRADO")));
        return host;
    }

    static List<Entity> Units(Loaded host, int guid)
    {
        var manager = host.Server.EntityManager;
        // Requiring `Health` limits the search to living units, not bare prefab data. The query is
        // disposed by `using` once the array is built.
        using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<Health>());
        // The list keeps query order. Callers that index it, as D5 does, rely only on the entries
        // being distinct units, not on which is first.
        return query.ToEntityArray(Allocator.Temp).Where(unit => manager.GetComponentData<PrefabGUID>(unit).GuidHash == guid).ToList();
    }

    /// <summary>
    /// `Assert.Single` fails on zero or several matches, so this also proves the boss was spawned
    /// exactly once.
    /// </summary>
    static Entity Unit(Loaded host, int guid) => Assert.Single(Units(host, guid));

    static Health HealthOf(Loaded host, Entity unit) => host.Server.EntityManager.GetComponentData<Health>(unit);

    /// <summary>
    /// Creates a standalone event entity that the game's stat systems consume on a later frame,
    /// which is why every caller runs `Frame` or `Run` before reading health. A negative change
    /// damages and a positive one heals (D3 heals with +1000). `Source` defaults to `Entity.Null`.
    /// </summary>
    static void Hit(Loaded host, Entity target, float change, Entity source = default, StatChangeReason reason = StatChangeReason.Damage)
    {
        var manager = host.Server.EntityManager;
        manager.AddComponentData(manager.CreateEntity(), new StatChangeEvent
        {
            StatType = StatType.Health, Entity = target, Source = source, Change = change, OriginalChange = change, Reason = reason,
        });
    }

    /// <summary>
    /// Uses the world's current elapsed time as the moment of death; the boss is gone only after
    /// the host runs on.
    /// </summary>
    static void Kill(Loaded host, Entity unit) =>
        StatChangeUtility.KillEntity(host.Server.EntityManager, unit, Entity.Null, host.Server.World.Time.ElapsedTime, StatChangeReason.Damage, true);

    static Entity Chest(Loaded host, int2 tile)
    {
        var manager = host.Server.EntityManager;
        using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<InventoryOwner>(), ComponentType.ReadOnly<TilePosition>());
        // The predicate overload of `Single` throws unless exactly one inventory owner sits on the
        // tile.
        return Assert.Single(query.ToEntityArray(Allocator.Temp), chest => manager.GetComponentData<TilePosition>(chest).Tile.Equals(tile));
    }

    /// <summary>
    /// Adds up every stack of the item, so split stacks count together; an item that is absent
    /// gives 0.
    /// </summary>
    static int Count(Loaded host, Entity chest, string item) => host.Server.EntityManager.GetBuffer<InventoryBuffer>(chest)
        .Where(stack => stack.ItemType == GameData.Guid(item)).Sum(stack => stack.Amount);

    // Health just under a phase boundary: the clipped hit lands one float step below it.
    static void JustBelow(float boundary, float health) => Assert.InRange(health, boundary - 1, MathF.BitDecrement(boundary));

    /// <summary>
    /// Reads the private `_runs` field of the instance behind `Uriel.Core.Events` by reflection.
    /// Keys are plot numbers and values cast to `CastleEventService.Run`, so renaming the field
    /// breaks every test that uses this.
    /// </summary>
    static IDictionary Runs => (IDictionary)typeof(CastleEventService)
        .GetField("_runs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Uriel.Core.Events);

    [Fact]
    public void D1_BossesGetTheConfiguredHealthLevelAndNativeModifier()
    {
        using var host = Started();
        // The tag prefix matches the plot number used elsewhere (11, 86, 107). Each line must
        // contain the tag followed by a space and end with the exact health, level and modifier
        // values.
        foreach (var tag in new[] { "ev11:loboalfa", "ev11:kriig", "ev11:meredith", "ev86:cristina", "ev86:anjo_divino", "ev107:tristan", "ev107:jade", "ev107:belmont" })
            Assert.Contains(host.Log, line => line.Contains($"CHEFE_DUNGEON_REGISTRADO grupo={tag} ") && line.EndsWith("vida_maxima=100000 nivel=90 modificador_nativo=True"));
        var manager = host.Server.EntityManager;
        var wolf = Unit(host, Wolf);
        // Runs briefly first so the plug-in has applied health and level before they are read.
        host.Run(0.2);
        var health = HealthOf(host, wolf);
        Assert.Equal((100000f, 100000f, 100000f), (health.MaxHealth.Value, health.Value, health.MaxRecoveryHealth));
        Assert.Equal(90, manager.GetComponentData<UnitLevel>(wolf).Level.Value);
        // `First` throws if the buff with this hash is absent; its entity carries the stat
        // modifier checked next.
        var marker = manager.GetBuffer<BuffBuffer>(wolf).First(buff => buff.PrefabGuid.GuidHash == -1954355403).Entity;
        var modifier = Assert.Single(manager.GetBuffer<ModifyUnitStatBuff_DOTS>(marker));
        // One additive `MaxHealth` modifier of 100000, not several partial ones.
        Assert.Equal((UnitStatType.MaxHealth, ModificationType.Add, 100000f), (modifier.StatType, modifier.ModificationType, modifier.Value));

        // The game drifts the maximum: the plug-in puts it back and keeps the current health within it.
        health.MaxHealth = new ModifiableFloat(5000);
        // The maximum is forced down to 5000 with 3000 current. The plug-in must restore 100000
        // within a second while leaving 3000 untouched, neither clamped nor refilled.
        health.Value = 3000;
        manager.SetComponentData(wolf, health);
        Assert.True(host.RunUntil(() => HealthOf(host, wolf).MaxHealth.Value == 100000, 1));
        Assert.Equal(3000, HealthOf(host, wolf).Value);
    }

    [Fact]
    public void BossHealthAndLevelComeFromTheConfigTable()
    {
        // Global health and level set to 0, with a per-boss override for Kriig.
        using (var host = Started("Dungeon/VidaChefes=0", "Dungeon/NivelChefes=0", "Dungeon/VidaKriig=12345"))
        {
            // With the global value 0 the wolf still reports 30000 and level 0. Cristina reports 0
            // with no native modifier and keeps 20000 health and level 80, while Kriig takes its
            // own 12345.
            Assert.Contains(host.Log, line => line.Contains("grupo=ev11:loboalfa ") && line.EndsWith("vida_maxima=30000 nivel=0 modificador_nativo=True"));
            Assert.Contains(host.Log, line => line.Contains("grupo=ev11:kriig ") && line.EndsWith("vida_maxima=12345 nivel=0 modificador_nativo=True"));
            Assert.Contains(host.Log, line => line.Contains("grupo=ev86:cristina ") && line.EndsWith("vida_maxima=0 nivel=0 modificador_nativo=False"));
            var cristina = Unit(host, Cristina);
            Assert.Equal(20000, HealthOf(host, cristina).MaxHealth.Value);
            Assert.Equal(80, host.Server.EntityManager.GetComponentData<UnitLevel>(cristina).Level.Value);
            Assert.Equal(12345, HealthOf(host, Unit(host, Kriig)).MaxHealth.Value);

            // A second write replaces the modifier instead of stacking on it.
            var wolf = Unit(host, Wolf);
            // The call returns true and the marker's modifier buffer still holds a single entry,
            // now at 80000.
            Assert.True(DungeonBossHealth.TrySetNativeModifier(host.Server.World, wolf, 80000));
            var marker = host.Server.EntityManager.GetBuffer<BuffBuffer>(wolf).First(buff => buff.PrefabGuid.GuidHash == -1954355403).Entity;
            Assert.Equal(80000, Assert.Single(host.Server.EntityManager.GetBuffer<ModifyUnitStatBuff_DOTS>(marker)).Value);
        }

        // The creature bonus multiplies the global health of bosses that are not V Bloods; a tag of another plot is left alone.
        using (var host = new Loaded(false, "Dungeon/VidaChefes=4000", "Combate/BonusVidaMonstrosPercentual=50", "Dungeon/ReinicioAutomaticoMinutos=0"))
        {
            // Automatic restart is 0 and no readiness line is awaited here; one frame is run and
            // the bosses are spawned by hand below.
            host.Frame();
            Spawn(Wolf, "ev11:loboalfa", 11);
            // 4000 raised by 50% gives 6000 for this group.
            Spawn(Paladin, "ev86:campeao", 86);
            // Same ev86 tag prefix but territory 11, so no registration line is written for it.
            Spawn(Paladin, "ev86:intruso", 11);
            Assert.Contains(host.Log, line => line.Contains("grupo=ev11:loboalfa ") && line.Contains("vida_maxima=4000 "));
            Assert.Contains(host.Log, line => line.Contains("grupo=ev86:campeao ") && line.Contains("vida_maxima=6000 "));
            Assert.False(host.Logged("grupo=ev86:intruso"));
        }

        // `Boss = true` marks the spawn as a boss; `Entity.Null` signals a failed spawn.
        static void Spawn(int guid, string tag, int territory) => Assert.NotEqual(Entity.Null,
            UnitSpawnService.Spawn(new UnitSpawnService.Order { Guid = guid, Tag = tag, Boss = true, Territory = territory }, out _));
    }

    [Fact]
    public void D2_PhaseHitIsClippedThenTwoSecondsWithoutHealthDamage()
    {
        using var host = Started();
        host.Server.Join("Ana", at: new float3(-2020, 5, -1680)); // in the wolf's room, so the room stays in the attempt
        var wolf = Unit(host, Wolf);
        // From 100000 this would reach 40000, but the 50% boundary stops it at just under 50000.
        Hit(host, wolf, -60000);
        host.Frame();
        // The two-second window is wall-clock time, so the test measures it with a `Stopwatch`
        // started right after the crossing frame.
        var crossed = Stopwatch.StartNew();
        JustBelow(50000, HealthOf(host, wolf).Value);
        Assert.True(host.Logged($"DG_IMUNIDADE_FASE chefe={wolf} grupo=ev11:loboalfa marco=50% duração=2s"));

        // Within the window a further hit leaves health where the crossing put it.
        Hit(host, wolf, -1000);
        host.Frame();
        JustBelow(50000, HealthOf(host, wolf).Value);

        while (crossed.Elapsed.TotalSeconds < 2.05) Thread.Sleep(10);
        float before = HealthOf(host, wolf).Value;
        Hit(host, wolf, -1000);
        host.Frame();
        // Outside the window the full 1000 applies, within 0.01.
        Assert.Equal(before - 1000, HealthOf(host, wolf).Value, 0.01f);
    }

    [Fact]
    public void PhaseThresholdsComeInOrderAndHitsOfOnePassAddUp()
    {
        // A bare world with no host. Only `StatChangeSystem` is created, and the test drives it by
        // hand.
        using var world = new World("Server");
        var manager = world.EntityManager;
        var phases = new DungeonPhaseProtection(new BepInEx.Logging.ManualLogSource("test"));
        var boss = manager.CreateEntity();
        manager.AddComponentData(boss, new Health { Value = 10000, MaxHealth = new(10000), MaxRecoveryHealth = 10000 });
        // With this registration the thresholds reached below are 75% and then 40%.
        phases.Register(boss, "ev11:meredith", Meredith);
        var stats = world.GetOrCreateSystemManaged<ProjectM.Gameplay.Systems.StatChangeSystem>();
        // A timestamp in `Stopwatch` ticks, advanced below by multiples of `Stopwatch.Frequency`.
        long now = 1000;

        Entity Hit(float change)
        {
            var hit = manager.CreateEntity();
            manager.AddComponentData(hit, new StatChangeEvent { StatType = StatType.Health, Entity = boss, Change = change });
            return hit;
        }
        // `BeforeDamage` must edit the pending events before the stat system applies them, and
        // `AfterDamage` sees the resulting health. Swapping the order would let the whole damage
        // through.
        void Pass(long at)
        {
            phases.BeforeDamage(manager, at);
            stats.Update();
            phases.AfterDamage(manager, at);
        }

        // 75%: two hits of one pass count together; the one that crosses is clipped, the next one dropped.
        Hit(-1500); var crossing = Hit(-1500); var late = Hit(-1500);
        // Three hits of 1500 on 10000. The first takes it to 8500. The second would reach 7000, so
        // it is cut to about 1000 to stop at the 7500 boundary. The third is destroyed before it
        // applies.
        phases.BeforeDamage(manager, now);
        Assert.InRange(manager.GetComponentData<StatChangeEvent>(crossing).Change, -1000.01f, -999.99f);
        Assert.False(manager.Exists(late));
        stats.Update();
        phases.AfterDamage(manager, now);
        // The clipped hit leaves health one float step under 7500.
        JustBelow(7500, manager.GetComponentData<Health>(boss).Value);

        // Then 40%, once the two seconds are over.
        now += 3 * Stopwatch.Frequency;
        // 5000 from just under 7500 would reach about 2500, so it is clipped just below 4000.
        Hit(-5000);
        Pass(now);
        JustBelow(4000, manager.GetComponentData<Health>(boss).Value);

        // Past the last threshold damage passes whole; a reset (room wipe) starts again at 75%.
        now += 3 * Stopwatch.Frequency;
        // No threshold remains, so 1000 from just under 4000 lands just under 3000.
        Hit(-1000);
        Pass(now);
        JustBelow(3000, manager.GetComponentData<Health>(boss).Value);
        // After the reset and a return to full health, 5000 is clipped at 7500 again, proving the
        // threshold progress was cleared.
        phases.Reset(boss);
        manager.SetComponentData(boss, new Health { Value = 10000, MaxHealth = new(10000), MaxRecoveryHealth = 10000 });
        Hit(-5000);
        Pass(now);
        JustBelow(7500, manager.GetComponentData<Health>(boss).Value);
    }

    [Fact]
    public void D3_RoomWipeOrEmptyRoomHealsTheBossSendsItHomeAndClearsAggroThenAttemptReset()
    {
        using var host = Started();
        var manager = host.Server.EntityManager;
        var ana = host.Server.Join("Ana", at: new float3(-2020, 5, -1680));
        var wolf = Unit(host, Wolf);
        // The spawn position is captured so the reset's return home can be compared with it.
        var home = manager.GetComponentData<SpawnTransform>(wolf).Position;
        // Moving the boss off its home makes the reset's move observable.
        manager.SetComponentData(wolf, new Translation { Value = new float3(-2015, 5, -1675) });
        var aggro = manager.GetComponentData<AggroConsumer>(wolf);
        // Aggro target and buffer are filled so their clearing can be checked.
        aggro.AggroTarget = new NetworkedEntity(true, ana.Character);
        manager.SetComponentData(wolf, aggro);
        manager.GetBuffer<AggroBuffer>(wolf).Add(new AggroBuffer { Entity = ana.Character, IsPlayer = true });
        // Wounding the boss makes the reset heal observable.
        Hit(host, wolf, -1000);
        host.Run(0.2);

        // The only player in the room dies, so the room counts as wiped.
        ana.Die();
        Assert.True(host.RunUntil(() => host.Logged($"DG_SALA_REINICIO chefe={wolf} motivo=Wipe vida=100000"), 2));
        Assert.Equal(100000, HealthOf(host, wolf).Value);
        Assert.Equal(home, manager.GetComponentData<Translation>(wolf).Value);
        Assert.Equal(Entity.Null, manager.GetComponentData<AggroConsumer>(wolf).AggroTarget.GetEntityOnServer());
        Assert.Empty(manager.GetBuffer<AggroBuffer>(wolf));

        // A fighter leaves the room: after the grace of 3 s the boss is reset as the room is empty.
        var bia = host.Server.Join("Bia", at: new float3(-2020, 5, -1680));
        Hit(host, wolf, -1000);
        host.Run(0.2);
        // The player leaves the room while the boss is wounded.
        bia.Move(new float3(-2000, 5, -1660));
        // 2.5 s is still inside the 3 s grace, so no empty-room reset yet.
        host.Run(2.5);
        Assert.False(host.Logged("motivo=Empty"));
        // The reset is expected within one more second, once the grace has passed.
        Assert.True(host.RunUntil(() => host.Logged($"DG_SALA_REINICIO chefe={wolf} motivo=Empty vida=100000"), 1));
        Assert.Equal(100000, HealthOf(host, wolf).Value);

        // Wounded with no player target, then healed back to full: the attempt starts over.
        Hit(host, wolf, -1000);
        host.Run(0.2);
        // A positive change heals the boss back to full with no player target.
        Hit(host, wolf, 1000);
        Assert.True(host.RunUntil(() => host.Logged($"DG_TENTATIVA_REINICIADA chefe={wolf} vida=100000/100000"), 2));
    }

    [Fact]
    public void D4_HolyGroupsSpawnOnThePaladinFaction()
    {
        // With automatic restart at 0 no plot run is started, so the units are spawned directly.
        using var host = new Loaded(false, "Dungeon/ReinicioAutomaticoMinutos=0");
        host.Frame();
        var manager = host.Server.EntityManager;
        var eye = GameData.Guid("Unit_Meredith_Eye").GuidHash;
        // Same prefab and territory for both. Only the tag decides whether the holy faction is
        // assigned.
        var holy = UnitSpawnService.Spawn(new UnitSpawnService.Order { Guid = eye, Tag = "ev86:inquisidores", Territory = 86 }, out _);
        var other = UnitSpawnService.Spawn(new UnitSpawnService.Order { Guid = eye, Tag = "ev86:visitantes", Territory = 86 }, out _);
        Assert.Equal(GameData.Guid("Faction_Sagrada"), manager.GetComponentData<FactionReference>(holy).FactionGuid._Value);
        // The other group gets no `FactionReference` at all, not a different faction.
        Assert.False(manager.HasComponent<FactionReference>(other));
    }

    [Fact]
    public void D5_HolyUnitsDoNotHurtEachOther()
    {
        using var host = Started();
        var paladins = Units(host, Paladin);
        var ana = host.Server.Join("Ana", at: new float3(-1465, 4, -685));
        // Damage sourced from another holy unit leaves the target at 3000, its full health as the
        // assertion shows.
        Hit(host, paladins[1], -500, paladins[0]);
        host.Frame();
        Assert.Equal(3000, HealthOf(host, paladins[1]).Value);
        // The same damage from a player's character does apply.
        Hit(host, paladins[1], -500, ana.Character);
        host.Frame();
        Assert.True(HealthOf(host, paladins[1]).Value < 3000);
    }

    [Fact]
    public void D6_InventoryIsKeptWhenDyingInADungeonTerritory()
    {
        using var host = new Loaded();
        // One position inside territory 11 and one at the origin, outside every dungeon.
        var inside = host.Server.Join("Ana", at: new float3(-2005, 5, -1660));
        var outside = host.Server.Join("Bia", at: new float3(0, 0, 0));
        var fallen = inside.Character;
        host.Frame();
        inside.Die();
        outside.Die();
        host.Run(0.2);
        Assert.True(host.Logged($"DG_MORTE_INVENTARIO_PRESERVADO terreno=11 jogador={fallen}"));
        // The character that died inside still holds one stack of 100, while the one that died
        // outside holds nothing.
        Assert.Equal(100, host.Server.EntityManager.GetBuffer<InventoryBuffer>(inside.Character).Single().Amount);
        Assert.Empty(host.Server.EntityManager.GetBuffer<InventoryBuffer>(outside.Character));
    }

    [Fact]
    public void D7_PlayersRespawnAtTheEntranceOfTheirDungeon()
    {
        using var host = new Loaded();
        // Each entry pairs the territory, the player placed in it and the exact entrance point
        // expected after respawn.
        var deaths = new (int Territory, Player Player, float3 Entrance)[]
        {
            (11, host.Server.Join("Ana", at: new float3(-2005, 5, -1660)), new(-2000.3862f, 5.106003f, -1668.098f)),
            (86, host.Server.Join("Bia", at: new float3(-1465, 4, -685)), new(-1457.7715f, 4.137011f, -672.6349f)),
            (107, host.Server.Join("Caio", at: new float3(-1120, 5, -445)), new(-1112.4164f, 5.024002f, -437.3635f)),
        };
        host.Frame();
        foreach (var death in deaths) death.Player.Die();
        // Ana asks to respawn at once (the game's own request, rewritten); the others are respawned by the plug-in.
        deaths[0].Player.Respawn();
        host.Run(0.2);
        // Territory 11 goes through the rewritten respawn request; the other two log the plug-in's
        // direct respawn.
        Assert.True(host.Logged("DG_RESPAWN terreno=11 "));
        Assert.True(host.Logged("DG_RESPAWN_DIRETO terreno=86 "));
        Assert.True(host.Logged("DG_RESPAWN_DIRETO terreno=107 "));
        foreach (var (territory, player, entrance) in deaths)
        {
            // Each player must stand within 0.01 of the entrance and be alive.
            Assert.True(math.distance(player.Position, entrance) < 0.01f, $"{player.Name} at {player.Position}");
            Assert.False(HealthOf(host, player.Character).IsDead);
        }
    }

    [Fact]
    public void D8_NoSunOrLavaDamageInDungeonShade()
    {
        using var host = new Loaded();
        var manager = host.Server.EntityManager;
        var shaded = host.Server.Join("Ana", at: new float3(-1120, 5, -445));
        var outside = host.Server.Join("Bia", at: new float3(0, 0, 0));
        foreach (var player in new[] { shaded, outside })
            manager.SetComponentData(player.Character, new TakeDamageInSun { IsInSun = true, SunIntensity = 0.7f });
        host.Frame();
        // The shaded character's sun state is reset to not in sun with zero intensity.
        Assert.Equal(new TakeDamageInSun { IsInSun = false, SunIntensity = 0 }, manager.GetComponentData<TakeDamageInSun>(shaded.Character));
        Assert.True(manager.GetComponentData<TakeDamageInSun>(outside.Character).IsInSun);

        Hit(host, shaded.Character, -100, reason: StatChangeReason.Lava);
        Hit(host, outside.Character, -100, reason: StatChangeReason.Lava);
        host.Frame();
        // Health of 1000 against 900 shows the lava hit was dropped only inside the dungeon.
        Assert.Equal(1000, HealthOf(host, shaded.Character).Value);
        Assert.Equal(900, HealthOf(host, outside.Character).Value);
    }

    [Fact]
    public void D9_DungeonsStartByThemselvesAndAFinishedRunSchedulesItsRestart()
    {
        using var host = Started();
        foreach (var plot in new[] { 11, 86, 107 })
        {
            Assert.True(host.Logged($"DG_AUTO_INICIADA plot={plot}"));
            Assert.True(Runs.Contains(plot));
        }
        // Killing the three territory-11 bosses completes that plot's run.
        foreach (var boss in new[] { Wolf, Kriig, Meredith }) Kill(host, Unit(host, boss));
        // The default restart interval of 10 minutes is scheduled.
        Assert.True(host.RunUntil(() => host.Logged("DG_AUTO_REINICIO plot=11 minutos=10"), 2));
        Assert.True(host.Logged("Uriel: run ended plot=11 result=complete"));
        // The finished run leaves the run table.
        Assert.False(Runs.Contains(11));
        // Without Recompensas.SeloDaArqueira the archer's chest stays empty.
        Assert.Equal(0, Count(host, Chest(host, MeredithChest), "viva.adg.selo-da-arqueira"));
    }

    [Fact]
    public void AutoRestartWaitsItsIntervalAndOtherOutcomesStopIt()
    {
        using var host = Started("Dungeon/ReinicioAutomaticoMinutos=3");
        // The private static `current` instance and its private `Tick(World, long)` are invoked
        // directly, so time can be simulated instead of waited for.
        var auto = typeof(DungeonAutoStart).GetField("current", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        var tick = typeof(DungeonAutoStart).GetMethod("Tick", BindingFlags.Instance | BindingFlags.NonPublic);
        // Adds the offset to the current timestamp in `Stopwatch` ticks.
        void TickAt(TimeSpan later) => tick.Invoke(auto, new object[] { host.Server.World, Stopwatch.GetTimestamp() + (long)(later.TotalSeconds * Stopwatch.Frequency) });

        // Plot 11 ends complete, so a restart is scheduled. Plot 86 is stopped as castle-lost,
        // which must not schedule one.
        Uriel.Core.Events.Record((CastleEventService.Run)Runs[11], "complete");
        Uriel.Core.Events.Stop((CastleEventService.Run)Runs[86], "castle-lost");
        // Two seconds short of three minutes: no new run yet.
        TickAt(TimeSpan.FromMinutes(3) - TimeSpan.FromSeconds(2));
        Assert.False(Runs.Contains(11));
        // One second past the interval the run is started again; the count of 2 includes the start
        // at boot.
        TickAt(TimeSpan.FromMinutes(3) + TimeSpan.FromSeconds(1));
        Assert.True(Runs.Contains(11));
        Assert.Equal(2, host.Log.Count(line => line.Contains("DG_AUTO_INICIADA plot=11")));
        // Even a day later the stopped plot stays without a run.
        TickAt(TimeSpan.FromDays(1));
        Assert.False(Runs.Contains(86));
    }

    [Fact]
    public void D10_RewardChestsAreEmptiedAtStartAndFilledOnTheRightBossDeaths()
    {
        // Enables the seal reward that D9 shows is otherwise absent.
        using var host = new Loaded(false, "Recompensas/SeloDaArqueira=true");
        var manager = host.Server.EntityManager;
        var angelChest = Chest(host, AngelChest);
        // The stacks are added before the dungeons start. At start the gold bars are removed while
        // the blood crystals survive.
        manager.GetBuffer<InventoryBuffer>(angelChest).Add(new InventoryBuffer { ItemType = GameData.Guid("Item_Ingredient_Mineral_GoldBar"), Amount = 7 });
        manager.GetBuffer<InventoryBuffer>(angelChest).Add(new InventoryBuffer { ItemType = GameData.Guid("Item_Ingredient_BloodCrystal"), Amount = 2 });
        Assert.True(host.RunUntil(() => host.Logged("BELMONT_REGISTRADO")));
        Assert.Equal(0, Count(host, angelChest, "Item_Ingredient_Mineral_GoldBar"));
        Assert.Equal(2, Count(host, angelChest, "Item_Ingredient_BloodCrystal"));

        // Killing Cristina alone puts no seals in the angel's chest.
        Kill(host, Unit(host, Cristina));
        host.Run(0.2);
        Assert.Equal(0, Count(host, angelChest, "viva.fortaleza.selo-do-anjo-divino"));

        Kill(host, Unit(host, Angel));
        host.Run(0.2);
        // The angel's death fills its chest with 150 seals, 4 gold bars, 4 radium alloy and 1
        // power core.
        Assert.Equal((150, 4, 4, 1), (Count(host, angelChest, "viva.fortaleza.selo-do-anjo-divino"), Count(host, angelChest, "Item_Ingredient_Mineral_GoldBar"),
            Count(host, angelChest, "Item_Ingredient_RadiumAlloy"), Count(host, angelChest, "Item_Ingredient_PowerCore")));
        // One log line per item kind, four in all.
        Assert.Equal(4, host.Log.Count(line => line.Contains("ANJO_SELOS_BAU plot=86")));
        var belmontChest = Chest(host, BelmontChest);
        // The hunters' chest is untouched by the holy plot's rewards.
        Assert.Equal(0, Count(host, belmontChest, "viva.cacadores.selo-do-belmont"));

        Kill(host, Unit(host, Belmont));
        host.Run(0.2);
        Assert.Equal((150, 5, 5, 2), (Count(host, belmontChest, "viva.cacadores.selo-do-belmont"), Count(host, belmontChest, "Item_Ingredient_Mineral_DarkSilverBar"),
            Count(host, belmontChest, "Item_Ingredient_BloodCrystal"), Count(host, belmontChest, "Item_Ingredient_Emberglass")));

        var meredithChest = Chest(host, MeredithChest);
        // Two of the three plot-11 bosses are not enough to fill the archer's chest.
        Kill(host, Unit(host, Wolf));
        Kill(host, Unit(host, Kriig));
        host.Run(0.2);
        Assert.Equal(0, Count(host, meredithChest, "viva.adg.selo-da-arqueira"));
        Kill(host, Unit(host, Meredith));
        // The archer's rewards appear once the plot-11 run is reported complete.
        Assert.True(host.RunUntil(() => host.Logged("Uriel: run ended plot=11 result=complete"), 2));
        Assert.Equal((150, 3, 3, 1), (Count(host, meredithChest, "viva.adg.selo-da-arqueira"), Count(host, meredithChest, "Item_Ingredient_ShadowWeave"),
            Count(host, meredithChest, "Item_Ingredient_BatLeather"), Count(host, meredithChest, "Item_BloodEssence_T03_Primal")));
        // Either 0 or 1 of this item is accepted.
        Assert.InRange(Count(host, meredithChest, "Item_Ingredient_OnyxTear"), 0, 1);
    }

    [Fact]
    public void D11_RewardRestoreFillsTheListedChestsAndClearsTheEntry()
    {
        // Plot 86 is listed along with an entry that is not a number; afterwards the whole entry
        // is emptied.
        using (var host = new Loaded(false, "Dungeon/ReinicioAutomaticoMinutos=0", "Recompensas/RestituirPlots=86,xx"))
        {
            Assert.True(host.RunUntil(() => host.Logged("BAUS_DG_RESTITUIDO plot=86"), 2));
            var chest = Chest(host, AngelChest);
            Assert.Equal(150, Count(host, chest, "viva.fortaleza.selo-do-anjo-divino"));
            Assert.Equal(1, Count(host, chest, "Item_Ingredient_PowerCore"));
            // The config file on disk is rewritten once the restore is done.
            Assert.Equal("RestituirPlots =", Entry(host));
        }

        // With the default auto start the run begins at the server start: the entry waits until that run ends.
        using var started = new Loaded(false, "Recompensas/RestituirPlots=107");
        // Default settings start the plot-107 run at boot.
        Assert.True(started.RunUntil(() => started.Logged("Uriel: run started plot=107"), 2));
        // Six seconds pass with the run active and no restore happens.
        started.Run(6);
        Assert.False(started.Logged("BAUS_DG_RESTITUIDO"));
        Assert.Equal("RestituirPlots = 107", Entry(started));
        // Stopping the run releases the pending restore, which must follow within 7 s.
        Uriel.Core.Events.Stop((CastleEventService.Run)Runs[107], "stopped");
        Assert.True(started.RunUntil(() => started.Logged("BAUS_DG_RESTITUIDO plot=107"), 7));
        Assert.Equal(150, Count(started, Chest(started, BelmontChest), "viva.cacadores.selo-do-belmont"));
        Assert.Equal("RestituirPlots =", Entry(started));
    }

    /// <summary>
    /// Reads the plug-in's config file straight from disk. `TrimEnd` makes an emptied value compare
    /// as "RestituirPlots =", and `Single` fails if the key appears twice.
    /// </summary>
    static string Entry(Loaded host) => Assert.Single(File.ReadAllLines(Path.Combine(host.ConfigFolder, Plugin.Id + ".cfg")),
        line => line.StartsWith("RestituirPlots")).TrimEnd();

    [Fact]
    public void D12_FinalGateStaysClosedUntilAllSevenHolyGroupsAreDead()
    {
        using var host = Started();
        // The gate is locked with seven groups counted.
        Assert.True(host.Logged("PORTAO_FINAL_TRANCADO terreno=86 grupos=7"));
        var manager = host.Server.EntityManager;
        var paladins = Units(host, Paladin);
        // Fourteen holy units in all across the seven groups.
        Assert.Equal(14, paladins.Count);
        // The patrol at the entrance is the last one standing; the royal guard itself is cleared.
        var last = paladins.MinBy(unit => math.distance(manager.GetComponentData<Translation>(unit).Value, new float3(-1462.5f, 4, -667.5f)));
        foreach (var paladin in paladins.Where(unit => unit != last)) Kill(host, paladin);
        host.Run(0.3);
        // With one group left neither the gate line nor the door release at the gate's position is
        // logged.
        Assert.False(host.Logged("PORTAO_FINAL terreno=86"));
        Assert.False(host.Logged("door released plot=86 at=float3(-1560f"));

        Kill(host, last);
        // The last kill releases the gate, logged with the seven-groups result.
        Assert.True(host.RunUntil(() => host.Logged("PORTAO_FINAL terreno=86 resultado=sete_grupos_derrotados liberado=True"), 2));
        Assert.True(host.Logged("Uriel: door released plot=86 at=float3(-1560f, 4f, -705f) open=True"));
    }

    [Fact]
    public void FinalGateIsRestoredClosedWhenTheRunEndsWithHolyUnitsAlive()
    {
        // A fresh host for each way the run can end.
        foreach (var ending in new[] { "complete", "stop" })
        {
            using var host = Started();
            var run = (CastleEventService.Run)Runs[86];
            if (ending == "complete") Uriel.Core.Events.Record(run, "complete");
            else Uriel.Core.Events.Stop(run, "stopped");
            // A complete run with holy units alive logs "incompleto", and a stopped one logs
            // "evento_encerrado".
            Assert.True(host.Logged($"PORTAO_FINAL terreno=86 resultado={(ending == "complete" ? "incompleto" : "evento_encerrado")} liberado=True"));
            // Exactly one release of the gate door, which must leave it closed.
            Assert.Equal(1, host.Log.Count(line => line.Contains("door released plot=86 at=float3(-1560f")));
            Assert.True(host.Logged("door released plot=86 at=float3(-1560f, 4f, -705f) open=False"));
        }
    }

    [Fact]
    public void D13_PatrolMarkersOffTheRoomFloorsKeepToTheStorey()
    {
        using var host = Started();
        var groups = Uriel.Core.Events.LayoutFor(86, false).Groups;
        // Patrol markers carry "storey,12" and guardian markers "room"; the patrol setting is
        // logged as "andar,12m".
        Assert.All(groups.Single(group => group.Name == "patrulha_sagrada").Markers, marker => Assert.Equal("storey,12", marker.Contain));
        Assert.All(groups.Single(group => group.Name == "guardioes_do_castelo").Markers, marker => Assert.Equal("room", marker.Contain));
        Assert.True(host.Logged("PATRULHA_CONTENCAO terreno=86 marcador=patrulha1 contenção=andar,12m"));
        Assert.True(host.Logged("PATRULHA_CONTENCAO terreno=86 marcador=patrulha2 contenção=andar,12m"));
    }

    [Fact]
    public void UrielSpawnOfEachBossTagReachesItsEncounter()
    {
        using var host = Started();
        Assert.True(host.Logged($"CRISTINA_REGISTRADA chefe={Unit(host, Cristina)} grupo=ev86:cristina"));
        Assert.True(host.Logged($"ANJO_ONDA_REGISTRADO chefe={Unit(host, Angel)}"));
        // These two bosses are looked up by raw hash, with no named constant.
        Assert.True(host.Logged($"TRISTAN_REGISTRADO chefe={Unit(host, -1449631170)}"));
        Assert.True(host.Logged($"JADE_REGISTRADA chefe={Unit(host, -1968372384)}"));
        Assert.True(host.Logged($"BELMONT_REGISTRADO chefe={Unit(host, Belmont)} grupo=ev107:belmont"));
        // Six holy units register for the lightning behaviour.
        Assert.Equal(6, host.Log.Count(line => line.Contains("PALADINO_RAIO_REGISTRADO grupo=ev86:")));
    }
}
