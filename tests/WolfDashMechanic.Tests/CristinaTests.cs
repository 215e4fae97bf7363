/*
 * Checks Cristina's four phases in order: a sermon that strikes the warned half and then the
 * other, a tithe of three relics with one breakable, a confession whose crosses follow players,
 * then drop and burn, and bells that must be rung in order. They are checked through the loaded
 * program in real time and through a Direct driver updated with chosen times. The Chapel fixture
 * spawns the boss at a health fraction, joins Ana in the south half and optionally Bia in the
 * north, and helps find props, marker targets and the true relic. The last test calls the static
 * aim and cross helpers alone.
 */
using BepInEx.Logging;
using GameHost;
using ProjectM;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace WolfDashMechanic.Tests;

// Cristina (ev86:cristina) in the cathedral at y 4: blocks x -318..-313, z -144..-133; the halves split at z -690.
public class CristinaTests
{
    /// <summary>
    /// South and North straddle the z -690 split. Corner is a spot off every bell, and Corner plus
    /// 10 in z is used as a spot outside the arena.
    /// </summary>
    static readonly float3 South = new(-1577.5f, 4, -697.5f), North = new(-1572.5f, 4, -682.5f), Corner = new(-1587.5f, 4, -662.5f);
    /// <summary>
    /// Prefab hashes that Props matches to find relics and bells.
    /// </summary>
    const int Relic = -622002417, Bell = 743735705;

    sealed class Chapel : IDisposable
    {
        public readonly Loaded Host = new();
        public readonly Entity Boss;
        public readonly Player Ana, Bia;
        public EntityManager M => Host.Server.EntityManager;

        /// <summary>
        /// two joins Bia in the north half; otherwise Bia stays null.
        /// </summary>
        public Chapel(float health, bool two = false)
        {
            Boss = Host.Boss(CristinaEncounter.BossPrefab, "CRISTINA_REGISTRADA");
            Ana = Host.Server.Join("Ana", at: South);
            if (two) Bia = Host.Server.Join("Bia", at: North);
            M.SetHealth(Boss, health);
            clock = new(Host);
        }

        readonly RealClock clock;
        public void Frame() => clock.Frame();
        public bool Until(Func<bool> done, double seconds) => clock.Until(done, seconds);
        // Real-time frames until the line is logged; with `revive` the host keeps Ana on her feet.
        public bool Until(string line, double seconds, bool revive = false) => Until(() => { if (revive) M.Revive(Ana); return Host.Logged(line); }, seconds);

        // The host kills the true relic at once, which ends the tithe.
        public void BreakRelic() =>
            StatChangeUtility.KillEntity(M, Props(Relic).Single(prop => !M.GetComponentData<Immortal>(prop).IsImmortal), Ana.Character, 0, StatChangeReason.Default, true);

        // The encounter built from Uriel's floor index as DungeonWolfScope builds it, updated with chosen times (no frames
        // run, so the program's own encounter for this boss stays still).
        public Driver Direct(Entity room = default)
        {
            // Same pattern as the Belmont driver, but it passes a room entity (default unless
            // given) to Arena.Cristina and true as Update's last argument.
            var log = new ManualLogSource("CristinaTest");
            var encounter = Arena.Cristina(log, room);
            return new Driver(log, now => encounter.Update(Host.Server.World, Boss, now, true));
        }

        public List<Entity> Props(int prefab)
        {
            // Only entities carrying both PrefabGUID and LifeTime are counted, then filtered by
            // hash.
            using var query = M.CreateEntityQuery(ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<LifeTime>());
            return query.ToEntityArray(Allocator.Temp).Where(e => M.GetComponentData<PrefabGUID>(e).GuidHash == prefab).ToList();
        }

        /// <summary>
        /// The entity a warning marker follows, which is Entity.Null once a cross has been dropped.
        /// </summary>
        public Entity Target(Entity marker) => M.GetComponentData<SpawnSequenceForEntity>(marker).Target.GetEntityOnServer();
        /// <summary>
        /// Boss walk speed; the tests expect 0 while the tithe holds her and nonzero once it ends.
        /// </summary>
        public float Walk => M.GetComponentData<AiMoveSpeeds>(Boss).Walk.Value;
        public void Dispose() => Host.Dispose();
    }

    [Fact]
    public void C1_SermonStartsUnderNinetyBlocksNativeCastsAndRewindsOnSpawnTag()
    {
        using var chapel = new Chapel(.91f);
        var (host, m, boss) = (chapel.Host, chapel.M, chapel.Boss);
        var aoe = GameData.Guid("AB_Nun_AoE_Cast");
        // Gives the boss an ability bar holding the AoE group so that forced casts can be checked.
        GameData.GiveAbilityBar(host.Server.World, boss, new[] { aoe });
        var game = host.Server.World.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
        bool Casts()
        {
            // Forces the cast, runs one frame, and reports whether the boss is now casting.
            game.ForceCastAbilityGroup(boss, aoe);
            host.Frame();
            return m.GetComponentData<AbilityBar_Shared>(boss).SyncedIsCasting;
        }

        // At 0.91 a native cast goes through and no phase starts. At 0.9 the sermon starts and
        // blocks the same cast.
        host.Run(.2);
        Assert.True(Casts());
        Assert.False(host.Logged("CRISTINA_FASE_INICIO"));
        m.SetHealth(boss, .9f);
        Assert.True(host.RunUntil(() => host.Logged($"CRISTINA_FASE_INICIO chefe={boss} fase=Sermon jogadores=1")));
        Assert.False(Casts());
        Assert.NotEmpty(m.Markers(CristinaEncounter.SermonZ));
        Assert.Contains(host.ChatTo("Ana"), line => line.Contains("Sermão Partido!"));

        // While SpawnTag is present the sermon markers disappear. After it is removed the sermon
        // starts again, producing a second fase=Sermon line.
        m.AddComponent<SpawnTag>(boss);
        host.Run(.2);
        Assert.Empty(m.Markers(CristinaEncounter.SermonZ));
        m.RemoveComponent<SpawnTag>(boss);
        Assert.True(host.RunUntil(() => host.Log.Count(line => line.Contains("fase=Sermon")) == 2));
    }

    [Fact]
    public void C2_SermonStrikesTheWarnedHalfThenTheOther()
    {
        using var chapel = new Chapel(.85f, two: true);
        var (host, m, boss) = (chapel.Host, chapel.M, chapel.Boss);
        Assert.True(host.RunUntil(() => host.Logged("fase=Sermon")));
        var warned = m.Markers(CristinaEncounter.SermonZ);
        // The warned half is taken from the first marker; every marker must lie in it, and the
        // single pose marker follows the boss.
        bool south = m.At(warned[0]).z < -690;
        Assert.All(warned, lane => Assert.Equal(south, m.At(lane).z < -690));
        Assert.Equal(boss, chapel.Target(Assert.Single(m.Markers(CristinaEncounter.SermonPose))));
        var (first, second) = south ? (chapel.Ana, chapel.Bia) : (chapel.Bia, chapel.Ana);

        Assert.True(host.RunUntil(() => host.Logged("CRISTINA_SERMAO_GOLPE chefe=" + boss + " golpe=1"), 3));
        host.Frame();
        // First strike: the warned half's player drops to 720 (within 1) and is told to switch
        // sides, while the other stays at 1000. The second strike hits the other half, leaving
        // both at 720 and no markers.
        Assert.Equal(720, m.Health(first.Character), 1);
        Assert.Equal(1000, m.Health(second.Character));
        Assert.Contains(host.ChatTo(first.Name), line => line.Contains("Troque de lado"));

        Assert.True(host.RunUntil(() => host.Logged("golpe=2"), 3));
        host.Frame();
        Assert.Equal(720, m.Health(first.Character), 1);
        Assert.Equal(720, m.Health(second.Character), 1);
        Assert.Empty(m.Markers(CristinaEncounter.SermonZ));
    }

    [Fact]
    public void C3_TitheRaisesThreeRelicsAndAStrikeOnTheTrueOneStopsTheHeal()
    {
        using var chapel = new Chapel(.5f);
        var (host, m, boss, ana) = (chapel.Host, chapel.M, chapel.Boss, chapel.Ana);
        // At 50% health the tithe follows the sermon within 7 s.
        Assert.True(host.RunUntil(() => host.Logged("fase=Tithe"), 7));
        var relics = chapel.Props(Relic);
        Assert.Equal(3, relics.Count);
        // Three relics last 8 s each. Exactly one is not immortal, with 200 health, and the tether
        // marker sits on it while the boss's walk speed is 0.
        Assert.All(relics, relic => Assert.Equal(8, m.GetComponentData<LifeTime>(relic).Duration));
        var relic = Assert.Single(relics, prop => !m.GetComponentData<Immortal>(prop).IsImmortal);
        Assert.Equal(200, m.Health(relic));
        Assert.Equal(0, chapel.Walk);
        var tether = Assert.Single(m.Markers(CristinaEncounter.RelicBeam));
        Assert.Equal(m.At(relic), m.At(tether));

        // Ana stands 1 east of the relic, aims at it and forces a sword primary cast. The hit must
        // interrupt the tithe within 1 s, destroy the relic and let the boss walk again.
        ana.Move(m.At(relic) + new float3(1, 0, 0));
        var input = m.GetComponentData<EntityInput>(ana.Character);
        input.AimPositionPlane = m.At(relic);
        m.SetComponentData(ana.Character, input);
        host.Server.World.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager()
            .ForceCastAbilityGroup(ana.Character, GameData.Guid("AB_Sword_Primary_AbilityGroup"));
        Assert.True(host.RunUntil(() => host.Logged("CRISTINA_DIZIMO_INTERROMPIDO chefe=" + boss), 1));
        Assert.False(m.Exists(relic));
        Assert.NotEqual(0, chapel.Walk);
        // One more frame runs before the chat line is checked.
        host.Frame();
        Assert.Contains(host.ChatTo("Ana"), line => line.Contains("Relicário destruído"));
    }

    [Fact]
    public void C4_ConfessionCrossesFollowThenBurstAndBurnWhoStaysInside()
    {
        using var chapel = new Chapel(.1f, two: true);
        var (host, m, ana, bia) = (chapel.Host, chapel.M, chapel.Ana, chapel.Bia);
        // Sermon and tithe come first; the relic is broken at once and the players healed.
        Assert.True(chapel.Until("fase=Tithe", 8));
        chapel.BreakRelic();
        m.Revive(ana, bia);
        Assert.True(chapel.Until("fase=Confession", 3));
        // Four arms across X and Z, two of which follow Ana, so each player gets one cross.
        var arms = m.Markers(CristinaEncounter.CrossX).Concat(m.Markers(CristinaEncounter.CrossZ)).ToList();
        Assert.Equal(4, arms.Count);
        Assert.Equal(2, arms.Count(arm => chapel.Target(arm) == ana.Character));
        Assert.Contains(host.ChatTo("Ana"), line => line.Contains("Confissão Forçada!"));

        // Within 3.3 s the crosses drop: X arms follow nobody and one lies exactly on Ana's spot.
        // Bia then steps 4 along z out of hers while Ana stays.
        Assert.True(chapel.Until(() => host.ChatTo("Ana").Any(line => line.Contains("As cruzes ficaram no chão")), 3.3));
        var dropped = m.Markers(CristinaEncounter.CrossX);
        Assert.All(dropped, arm => Assert.Equal(Entity.Null, chapel.Target(arm)));
        Assert.Contains(dropped, arm => m.At(arm).Equals(ana.Position));
        bia.Move(bia.Position + new float3(0, 0, 4));

        // The burst takes Ana from 1000 to 580 (420) with two fire markers. By the time the fire
        // ends she is at 220, a further 360, while Bia stays at 1000.
        Assert.True(chapel.Until(() => ana.Life() < 1000, 2.3));
        Assert.Equal(580, ana.Life());
        Assert.Equal(2, m.Markers(CristinaEncounter.FireX).Count);
        Assert.True(chapel.Until(() => m.Markers(CristinaEncounter.FireX).Count == 0, 4.3));
        Assert.Equal(220, ana.Life());
        Assert.Equal(1000, bia.Life());
    }

    [Fact]
    public void C5_BellsRungInOrderEndTheLastPrayer()
    {
        using var chapel = new Chapel(.1f);
        var (host, m, ana) = (chapel.Host, chapel.M, chapel.Ana);
        // Sermon, tithe (its relic broken at once) and confession come first; the host keeps Ana on her feet.
        Assert.True(chapel.Until("fase=Tithe", 8, revive: true));
        chapel.BreakRelic();
        Assert.True(chapel.Until("fase=Bells", 14, revive: true));
        // Three bell props, each with a single marker of its own colour, rung in the order blue,
        // gold, violet.
        Assert.Equal(3, chapel.Props(Bell).Count);
        Assert.True(chapel.Until(() => host.ChatTo("Ana").Any(line => line.Contains("Toquem os sinos")), 3));
        var rings = new[] { CristinaEncounter.BellBlue, CristinaEncounter.BellGold, CristinaEncounter.BellViolet }
            .Select(kind => Assert.Single(m.Markers(kind))).ToList();

        foreach (var ring in rings)
        {
            // Before each bell Ana spends 0.1 s at Corner, so every ring is a fresh arrival, and
            // the bell's marker must vanish within 0.5 s.
            ana.Move(Corner);
            chapel.Until(() => false, .1);
            ana.Move(m.At(ring));
            Assert.True(chapel.Until(() => !m.Exists(ring), .5));
        }
        chapel.Frame();
        Assert.Contains(host.ChatTo("Ana"), line => line.Contains("Sino 2/3"));
        Assert.True(host.Logged("CRISTINA_SINOS_SUCESSO chefe=" + chapel.Boss));
        Assert.Empty(chapel.Props(Bell));
        // After 2.1 s more there are still exactly four phase starts (sermon, tithe, confession,
        // bells), so nothing follows the bells.
        chapel.Until(() => false, 2.1);
        Assert.Equal(4, host.Log.Count(line => line.Contains("CRISTINA_FASE_INICIO")));
    }

    [Fact]
    public void PhasesWaitForThresholdPlayersAndArenaThenRunInOrderAndSpawnTagRewinds()
    {
        using var chapel = new Chapel(.95f);
        var (m, boss, ana) = (chapel.M, chapel.Boss, chapel.Ana);
        var run = chapel.Direct();
        // At 10% health nothing starts while Ana is outside or the boss is away from home. Once
        // the boss is home the sermon starts within 0.1 s.
        run.For(.2);
        m.SetHealth(boss, .1f);
        ana.Move(Corner + new float3(0, 0, 10));
        run.For(.2);
        ana.Move(South);
        m.SetComponentData(boss, new Translation { Value = Corner + new float3(0, 0, 10) });
        run.For(.2);
        Assert.False(run.Logged("CRISTINA_FASE_INICIO"));
        m.SetComponentData(boss, new Translation { Value = Arena.CristinaHome });
        run.Until("fase=Sermon", .1);
        // The tithe follows the sermon after more than 5.4 s but within 0.3 s more, and raises
        // three relics.
        run.For(5.4);
        Assert.False(run.Logged("fase=Tithe"));
        run.Until("fase=Tithe", .3);
        Assert.Equal(3, chapel.Props(Relic).Count);

        // With SpawnTag, Update returns true, removes the relics and frees the walk. After removal
        // the sermon restarts, and without Health, Update returns false.
        m.AddComponent<SpawnTag>(boss);
        Assert.True(run.Update());
        Assert.Empty(chapel.Props(Relic));
        Assert.NotEqual(0, chapel.Walk);
        m.RemoveComponent<SpawnTag>(boss);
        run.Until("fase=Sermon", .1);
        m.RemoveComponent<Health>(boss);
        Assert.False(run.Update());

        // A fresh entity passed as the room gives the encounter no floor. With Health back at 100
        // of 1000, 0.1 s logs CRISTINA_ARENA_SEM_PISO exactly once.
        var lost = chapel.Direct(m.CreateEntity());
        m.AddComponentData(boss, new Health { Value = 100, MaxHealth = new(1000) });
        lost.For(.1);
        Assert.Single(lost.Log.Lines, line => line.Contains("CRISTINA_ARENA_SEM_PISO"));
    }

    [Fact]
    public void TitheHealsWhenTheRelicStandsAndBellsRungOutOfOrderKill()
    {
        using var chapel = new Chapel(.3f);
        var (m, boss, ana) = (chapel.M, chapel.Boss, chapel.Ana);
        var run = chapel.Direct();
        run.Until("fase=Tithe", 6);
        // With the relic left standing, no heal comes in the first 5.8 s of the tithe, but one
        // comes within 0.3 s more. It raises the boss to 38000 (within 1), and MaxRecoveryHealth
        // is at least that value.
        run.For(5.8);
        Assert.False(run.Logged("CRISTINA_DIZIMO_CURA"));
        run.Until("CRISTINA_DIZIMO_CURA", .3);
        var health = m.GetComponentData<Health>(boss);
        Assert.Equal(38000, health.Value, 1);
        Assert.True(health.MaxRecoveryHealth >= health.Value);

        m.SetHealth(boss, .1f);
        run.Until("fase=Bells", 15);
        // 2.3 s into the bells, Ana steps to Corner and then onto the gold bell first. That
        // out-of-order ring logs the failure and kills her.
        run.For(2.3);
        ana.Move(Corner);
        run.For(.05);
        ana.Move(m.At(Assert.Single(m.Markers(CristinaEncounter.BellGold))));
        run.For(.05);
        Assert.True(run.Logged("CRISTINA_SINOS_FALHA chefe=" + boss + " motivo=um sino foi tocado fora da ordem"));
        Assert.True(m.GetComponentData<Health>(ana.Character).IsDead);
    }

    [Fact]
    public void StrikeAimAndCrossShapes()
    {
        // From the origin aiming at (4,0,0), a relic at (3,0,0.5) counts within reach 5 but not
        // reach 3, and not when aiming the opposite way.
        Assert.True(CristinaEncounter.AimedAtRelic(float3.zero, new float3(4, 0, 0), default, new float3(3, 0, .5f), 5));
        Assert.False(CristinaEncounter.AimedAtRelic(float3.zero, new float3(4, 0, 0), default, new float3(3, 0, .5f), 3));
        Assert.False(CristinaEncounter.AimedAtRelic(float3.zero, new float3(-4, 0, 0), default, new float3(3, 0, .5f), 5));
        // A point 0.3 off the arm's axis is inside the cross, but one 0.5 off is not, and a point
        // displaced only in y is rejected.
        Assert.True(CristinaEncounter.InCross(new float3(2, 0, .3f), float3.zero));
        Assert.False(CristinaEncounter.InCross(new float3(2, 0, .5f), float3.zero));
        Assert.False(CristinaEncounter.InCross(new float3(0, 2, 0), float3.zero));
    }
}
