/*
 * Checks the Belmont encounter in two ways: through the loaded program running in real time (B1 to
 * B8), and through a Direct driver that calls the encounter's Update with chosen times while no
 * frames run. The Fight fixture spawns the boss at a chosen health fraction, joins one or two
 * players and owns a real clock. The clock's Until can make the players dodge each warning by
 * reading the marker entities. Phases come in order (90 whip, 70 cross, 50 chain, 30 siege), each
 * after the one before and its recovery, so later tests fight through the earlier phases while
 * dodging.
 */
using BepInEx.Logging;
using GameHost;
using ProjectM;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using ProjectM.Shared;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace WolfDashMechanic.Tests;

// Belmont (ev107:belmont) in his arena at y 20: blocks x -228..-223, z -96..-92; the whip lanes split at x -1125.
public class BelmontTests
{
    /// <summary>
    /// West (x -1132.5) and East (x -1117.5) lie on opposite sides of Split, so two players
    /// standing there fall into different whip halves. Outside is far from the arena and is used to
    /// empty it or to move the boss out.
    /// </summary>
    static readonly float3 West = new(-1132.5f, 20, -472.5f), East = new(-1117.5f, 20, -462.5f), Outside = new(0, 0, 0);
    /// <summary>
    /// Divides the two whip lanes; a marker or aim point is on the west half when its x is below
    /// this value.
    /// </summary>
    const float Split = -1125;

    sealed class Fight : IDisposable
    {
        public readonly Loaded Host = new();
        public readonly Entity Boss;
        public readonly Player Ana, Bia;
        public EntityManager M => Host.Server.EntityManager;
        public World World => Host.Server.World;

        /// <summary>
        /// health is a fraction of the boss's max health. Bia joins only when a position is given;
        /// otherwise she stays null and Players holds only Ana.
        /// </summary>
        public Fight(float health, float3 ana, float3? bia = null)
        {
            Boss = Host.Boss(BelmontEncounter.BossPrefab, "BELMONT_REGISTRADO");
            Ana = Host.Server.Join("Ana", at: ana);
            if (bia is { } at) Bia = Host.Server.Join("Bia", at: at);
            M.SetHealth(Boss, health);
            clock = new(Host);
        }

        readonly RealClock clock;
        /// <summary>
        /// The players that Dodge moves; Bia is left out when she never joined.
        /// </summary>
        public Player[] Players => Bia == null ? new[] { Ana } : new[] { Ana, Bia };
        /// <summary>
        /// True while the boss's ability bar reports a synced cast; B8 reads it to see whether a
        /// whip cast got through.
        /// </summary>
        public bool Cast => M.GetComponentData<AbilityBar_Shared>(Boss).SyncedIsCasting;
        public void Frame() => clock.Frame();
        /// <summary>
        /// The condition never becomes true, so this runs real-time frames for the whole span.
        /// </summary>
        public void Run(double seconds) => clock.Until(() => false, seconds);

        // Real-time frames; with `dodge` the players step off the warned whip half or onto a green tile, as the markers show.
        public bool Until(Func<bool> done, double seconds, bool dodge = false) => clock.Until(() => done() || dodge && Dodge(), seconds);
        /// <summary>
        /// Waits for a log line containing the given text, with the same dodge behaviour.
        /// </summary>
        public bool Until(string line, double seconds, bool dodge = false) => Until(() => Host.Logged(line), seconds, dodge);

        /// <summary>
        /// Because of the short-circuit in Until, this runs only while the wait is unfinished and
        /// dodge is set. When whip lanes are marked, every player goes to the half opposite the
        /// first lane (a lane with x &lt; Split sends them East). Otherwise they go to the first
        /// green tile, if there is one. It always returns false, so it never ends a wait by itself.
        /// </summary>
        bool Dodge()
        {
            var lanes = M.Markers(BelmontEncounter.WarningX);
            var green = M.Markers(BelmontEncounter.SafeTileMarker);
            foreach (var player in Players)
                if (lanes.Count > 0) player.Move(M.At(lanes[0]).x < Split ? East : West);
                else if (green.Count > 0) player.Move(M.At(green[0]));
            return false;
        }

        public void Dispose() => Host.Dispose();
    }

    // Direct tests: the encounter built from Uriel's floor index as DungeonWolfScope builds it, its Update called with
    // chosen times on the spawned boss (no frames run, so the program's own encounter stays still).
    static Driver Direct(Fight fight)
    {
        // A fresh log source shared by the encounter and the Driver, so the driver's Logged and
        // Log see only this encounter's lines, not the host's.
        var log = new ManualLogSource("BelmontTest");
        var encounter = Arena.Belmont(log);
        // The second delegate revives all of the fight's players.
        return new Driver(log, now => encounter.Update(fight.World, fight.Boss, now), () => fight.M.Revive(fight.Players));
    }

    [Fact]
    public void B1_EmptiedArenaResetsTheEngagedFight()
    {
        using var fight = new Fight(.85f, West);
        var m = fight.M;
        // Aiming the boss at Ana engages the fight, so that emptying the arena later is a reset of
        // an engaged fight.
        var aggro = m.GetComponentData<AggroConsumer>(fight.Boss);
        aggro.AggroTarget = new NetworkedEntity(true, fight.Ana.Character);
        m.SetComponentData(fight.Boss, aggro);
        Assert.True(fight.Host.RunUntil(() => fight.Host.Logged("BELMONT_90_INICIO")));
        // The boss is moved off home so the reset can be seen moving it back to Arena.BelmontHome.
        m.SetComponentData(fight.Boss, new Translation { Value = East });

        // With Ana outside, the arena is empty. Within 5 s the boss must be at 100000 health, at
        // home, with no aggro target and no whip markers, and the door must be released.
        fight.Ana.Move(Outside);
        Assert.True(fight.Host.RunUntil(() => m.Health(fight.Boss) == 100000, 5));
        Assert.Equal(Arena.BelmontHome, m.At(fight.Boss));
        Assert.Equal(Entity.Null, m.GetComponentData<AggroConsumer>(fight.Boss).AggroTarget.GetEntityOnServer());
        Assert.Empty(m.Markers(BelmontEncounter.WarningX));
        Assert.True(fight.Host.Logged("Uriel: door released plot=107 at=float3(-1125f, 20f, -455f)"));
    }

    [Fact]
    public void B2_WhipStrikesOnlyTheWarnedHalf()
    {
        using var fight = new Fight(.85f, West, East);
        var m = fight.M;
        Assert.True(fight.Host.RunUntil(() => fight.Host.Logged("BELMONT_90_INICIO")));
        Assert.True(fight.Host.Logged("pisos=30 lados=30,30"));
        var lanes = m.Markers(BelmontEncounter.WarningX);
        Assert.Equal(30, lanes.Count);
        // The warned half is read from the first lane marker. All lanes and the boss's aim must
        // lie on that same side of Split, and the player standing there is the one struck.
        bool west = m.At(lanes[0]).x < Split;
        Assert.All(lanes, lane => Assert.Equal(west, m.At(lane).x < Split));
        Assert.Equal(west, m.GetComponentData<EntityAimData>(fight.Boss).AimPositionPlane.x < Split);
        var (struck, spared) = west ? (fight.Ana, fight.Bia) : (fight.Bia, fight.Ana);

        Assert.True(fight.Host.RunUntil(() => fight.Host.Logged("BELMONT_90_GOLPE"), 4));
        fight.Host.Frame();
        // lado is 1 for the west half and 2 for the east, as the expected text is built.
        Assert.True(fight.Host.Logged($"golpe=1/4 lado={(west ? 1 : 2)}"));
        // One blow leaves the struck player at 300 of 1000 (within 1) while the spared one stays
        // at 1000. After the blow the markers move to the other half.
        Assert.Equal(300, m.Health(struck.Character), 1);
        Assert.Equal(1000, m.Health(spared.Character));
        Assert.Contains(fight.Host.ChatTo(struck.Name), line => line.Contains("Primeiro erro"));
        Assert.All(m.Markers(BelmontEncounter.WarningX), lane => Assert.NotEqual(west, m.At(lane).x < Split));
    }

    [Fact]
    public void B3_CrossPunishesPlayersOutsideTheSafeSector()
    {
        using var fight = new Fight(.65f, West, East);
        var m = fight.M;
        // The whip comes first (the players dodge it), then 12 s of recovery.
        Assert.True(fight.Until("BELMONT_FASE_INICIO chefe=" + fight.Boss + " fase=Cross", 30, dodge: true));
        var danger = m.Markers(BelmontEncounter.DangerTileMarker);
        var safe = m.Markers(BelmontEncounter.SafeTileMarker);
        // Danger and safe tiles together cover all 30 floor tiles, with at least one safe tile for
        // Bia.
        Assert.Equal(30, danger.Count + safe.Count);
        Assert.NotEmpty(safe);
        fight.Ana.Move(m.At(danger[0]));
        fight.Bia.Move(m.At(safe[0]));

        // For 3.05 s nobody is hit, even on a danger tile. The first cross blow must then come
        // within 0.4 s and take only the player on danger down to 300.
        fight.Run(3.05);
        Assert.Equal(1000, fight.Ana.Life());
        Assert.Empty(m.Hits(fight.Ana.Character));
        Assert.True(fight.Until("BELMONT_70_CRUZ chefe=" + fight.Boss + " golpe=1/3", .4));
        fight.Frame();
        Assert.Equal(300, fight.Ana.Life());
        Assert.Equal(1000, fight.Bia.Life());
    }

    [Fact]
    public void B4_ChainedVictimWhoStaysIsPulledToBelmontAndPunished()
    {
        using var fight = new Fight(.45f, West, East);
        var (m, boss) = (fight.M, fight.Boss);
        // Dodges through the whip and all three cross blows, allowing up to 40 s.
        Assert.True(fight.Until("BELMONT_70_CRUZ chefe=" + boss + " golpe=3/3", 40, dodge: true));
        // Both stand off their block centres, where the victim's own block must not count as an escape.
        fight.Ana.Move(West + new float3(1.5f, 0, 1.5f));
        fight.Bia.Move(East + new float3(1.5f, 0, 1.5f));
        Assert.True(fight.Until("BELMONT_FASE_INICIO chefe=" + boss + " fase=Chain", 14));
        // Exactly one chain marker must exist, and its secondary target is the boss. Its position
        // matches the victim's, which tells which player was chained.
        var chain = Assert.Single(m.Markers(BelmontEncounter.ChainMarker));
        Assert.Equal(boss, m.GetComponentData<SpawnSequenceForEntity>(chain).SecondaryTarget.GetEntityOnServer());
        var (victim, other) = m.At(chain).Equals(fight.Ana.Position) ? (fight.Ana, fight.Bia) : (fight.Bia, fight.Ana);
        Assert.Contains(fight.Host.ChatTo(other.Name), line => line.Contains("Corrente Sagrada! Em 5 segundos"));
        Assert.Contains(fight.Host.ChatTo(victim.Name), line => line.Contains("Você está preso"));

        // The impact comes within 5.3 s. One frame later the victim stands within 1.5 of the boss
        // in the xz plane at 300 health, and the other player is untouched.
        Assert.True(fight.Until("BELMONT_50_CORRENTE_IMPACTO chefe=" + boss + " alvo=" + victim.Character, 5.3));
        fight.Frame();
        Assert.True(math.distance(victim.Position.xz, m.At(boss).xz) < 1.5f);
        Assert.Equal(300, victim.Life());
        Assert.Equal(1000, other.Life());
    }

    [Fact]
    public void B5_SiegeFiresRowByRowSparingTheGap()
    {
        using var fight = new Fight(.25f, West, East);
        var m = fight.M;
        // Whip, cross and chain come first (the players dodge them and break the chain on a green tile).
        Assert.True(fight.Until("BELMONT_FASE_INICIO chefe=" + fight.Boss + " fase=Siege", 62, dodge: true));
        var safe = m.Markers(BelmontEncounter.SafeTileMarker);
        Assert.Equal(24, m.Markers(BelmontEncounter.DangerTileMarker).Count);
        // The safe tiles fall into six distinct x columns, one gap per column, and the gap at x
        // -1137.5 is the one used.
        Assert.Equal(6, safe.Select(tile => m.At(tile).x).Distinct().Count());
        var gap = m.At(safe.Single(tile => m.At(tile).x == -1137.5f));
        fight.Bia.Move(gap);
        // Ana takes the same column at the other z (-477.5 swaps with -467.5), which puts her on a
        // danger tile beside Bia's gap.
        fight.Ana.Move(new float3(gap.x, 20, gap.z == -477.5f ? -467.5f : -477.5f));

        // Nothing lands in the first 2.65 s. Ana's first loss must come within 0.4 s more and
        // leave her at 300. Wave 1/4 is then logged while Bia, in the gap, stays at 1000.
        fight.Run(2.65);
        Assert.Equal(1000, fight.Ana.Life());
        Assert.Empty(m.Hits(fight.Ana.Character));
        Assert.True(fight.Until(() => fight.Ana.Life() < 1000, .4));
        Assert.Equal(300, fight.Ana.Life());
        Assert.True(fight.Until("BELMONT_30_ONDA chefe=" + fight.Boss + " onda=1/4", 3));
        Assert.Equal(1000, fight.Bia.Life());
    }

    [Fact]
    public void B6_SecondMissKillsAndOtherBelmontDamageIsCancelled()
    {
        using var fight = new Fight(.85f, West);
        var m = fight.M;
        var ana = fight.Ana;
        var body = ana.Character;
        Assert.True(fight.Host.RunUntil(() => fight.Host.Logged("BELMONT_90_INICIO")));
        // A direct -100 health change sourced from the boss is cancelled, so Ana still has 1000
        // after a frame.
        StatChangeEvent.CreateStatChangeEvent(m, StatType.Health, ana.Character, -100, 0, StatChangeReason.Default, fight.Boss);
        fight.Host.Frame();
        Assert.Equal(1000, m.Health(ana.Character));

        // Ana stands on the first warned lane for each of two blows. The first blow leaves her at
        // 300 and the second kills her.
        for (int blow = 1; blow <= 2; blow++)
        {
            ana.Move(m.At(m.Markers(BelmontEncounter.WarningX)[0]));
            Assert.True(fight.Host.RunUntil(() => fight.Host.Logged($"golpe={blow}/4"), 4));
            fight.Host.Frame();
            if (blow == 1) Assert.Equal(300, m.Health(body), 1);
        }
        // The second miss killed her: the game has respawned her as a new character.
        Assert.False(m.Exists(body));
        Assert.Contains(fight.Host.ChatTo("Ana"), line => line.Contains("Primeiro erro"));
        Assert.Contains(fight.Host.ChatTo("Ana"), line => line.Contains("Segundo erro"));
    }

    [Fact]
    public void B7_ArenaDoorIsHeldWhileAPhaseRuns()
    {
        using var fight = new Fight(.85f, West);
        // The held-door list sits beside Uriel.Core.LayoutPath with the .doors.txt extension. A
        // held door appears there as a line with its plot and position, and that line is removed
        // on release.
        var doors = Path.ChangeExtension(Uriel.Core.LayoutPath, ".doors.txt");
        Assert.True(fight.Host.RunUntil(() => fight.Host.Logged("BELMONT_90_INICIO")));
        Assert.True(fight.Host.Logged("Uriel: door held plot=107 group=belmont-fase-90 at=float3(-1125f, 20f, -455f)"));
        Assert.Contains("107 -1125 20 -455", File.ReadAllText(doors));

        // Killing the boss ends the running phase, which must release the door and drop its line.
        StatChangeUtility.KillEntity(fight.M, fight.Boss, fight.Ana.Character, 0, StatChangeReason.Default, true);
        Assert.True(fight.Host.RunUntil(() => fight.Host.Logged("Uriel: door released plot=107 at=float3(-1125f, 20f, -455f)")));
        Assert.DoesNotContain("107 -1125 20 -455", File.ReadAllText(doors));
    }

    [Fact]
    public void B8_OnlyTheScriptedWhipWindupIsLetThroughAndItsReleaseStrikes()
    {
        using var fight = new Fight(.85f, West);
        var m = fight.M;
        var whip = GameData.Guid("AB_Belmont_Whip_Group");
        Assert.True(fight.Host.RunUntil(() => fight.Host.Logged("BELMONT_90_INICIO")));
        // A whip cast forced right after the phase starts is not let through, so the boss is not
        // casting after one frame.
        fight.World.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager().ForceCastAbilityGroup(fight.Boss, whip);
        fight.Host.Frame();
        Assert.False(fight.Cast);

        // The scripted windup starts within 2 s with a max cast time of 1.5. Its release is blow
        // 1/4, logged with cast_nativo=True.
        Assert.True(fight.Host.RunUntil(() => fight.Cast, 2));
        var ability = m.GetComponentData<AbilityBar_Shared>(fight.Boss).CastAbility.GetEntityOnServer();
        Assert.Equal(1.5f, m.GetComponentData<AbilityCastTimeData>(ability).MaxCastTime.Value);
        Assert.True(fight.Host.RunUntil(() => fight.Host.Logged("BELMONT_90_GOLPE"), 2));
        Assert.True(fight.Host.Logged("golpe=1/4 lado=") && fight.Host.Logged("cast_nativo=True"));
    }

    [Fact]
    public void PhasesFollowHealthInOrderAfterTheirRecoveryAndWaitForTheBossInTheArena()
    {
        using var fight = new Fight(.95f, West, East);
        var m = fight.M;
        // From here on, time advances only through the Direct driver.
        var run = Direct(fight);
        // At 95% health nothing starts in 0.5 s; at exactly 90% the whip phase starts within 0.1 s
        // and ends within 14 s.
        run.For(.5);
        Assert.False(run.Logged("BELMONT_90_INICIO"));
        m.SetHealth(fight.Boss, .9f);
        run.Until("BELMONT_90_INICIO", .1);
        run.Until("BELMONT_90_FIM", 14);

        // At 25% the next phase is still Cross, because phases run in order. After 11.8 s nothing
        // has started. The boss then spends 0.4 s outside, and 11.5 s after its return there is
        // still no start, so the wait counts again from the return. Cross then starts within one
        // more second.
        m.SetHealth(fight.Boss, .25f);
        run.For(11.8);
        Assert.False(run.Logged("BELMONT_FASE_INICIO"));
        m.SetComponentData(fight.Boss, new Translation { Value = Outside });
        run.For(.4);
        m.SetComponentData(fight.Boss, new Translation { Value = Arena.BelmontHome });
        run.For(11.5);
        Assert.False(run.Logged("BELMONT_FASE_INICIO"));
        run.Until("BELMONT_FASE_INICIO chefe=" + fight.Boss + " fase=Cross", 1);
    }

    [Fact]
    public void EmptyArenaPausesThePhaseThenResetsAndDeathCancelsPendingDamage()
    {
        using var fight = new Fight(.85f, West, East);
        var m = fight.M;
        var run = Direct(fight);
        // Whip phase starts. After 0.5 s both players leave for 2 s and come back, and 2.2 s later
        // the blow has still not landed, so the phase paused while the arena was empty. It lands
        // within one more second.
        run.Until("BELMONT_90_INICIO", .1);
        run.For(.5);
        fight.Ana.Move(Outside);
        fight.Bia.Move(Outside);
        run.For(2);
        fight.Ana.Move(West);
        fight.Bia.Move(East);
        run.For(2.2);
        Assert.False(run.Logged("BELMONT_90_GOLPE"));
        run.Until("BELMONT_90_GOLPE", 1);
        // The blow leaves exactly one pending StatChangeEvent entity, which the reset must
        // destroy.
        using var pending = m.CreateEntityQuery(ComponentType.ReadOnly<StatChangeEvent>());
        var hit = Assert.Single(pending.ToEntityArray(Allocator.Temp));

        // The arena is emptied a second time. The reset needs more than 2.9 s and comes within 0.2
        // s more; it removes the pending hit, restores 100000 health, brings the boss home and
        // clears the lanes.
        m.SetComponentData(fight.Boss, new Translation { Value = East });
        fight.Ana.Move(Outside);
        fight.Bia.Move(Outside);
        run.For(2.9);
        Assert.False(run.Logged("BELMONT_RESET_ARENA_VAZIA"));
        run.Until("BELMONT_RESET_ARENA_VAZIA chefe=" + fight.Boss, .2);
        Assert.False(m.Exists(hit));
        Assert.Equal(100000, m.Health(fight.Boss));
        Assert.Equal(Arena.BelmontHome, m.At(fight.Boss));
        Assert.Empty(m.Markers(BelmontEncounter.WarningX));
        // Four more seconds must produce no second reset line.
        run.For(4);
        Assert.Single(run.Log.Lines, line => line.Contains("BELMONT_RESET_ARENA_VAZIA"));

        // Once the boss is dead, Update returns false.
        StatChangeUtility.KillEntity(m, fight.Boss, Entity.Null, 0, StatChangeReason.Default, true);
        Assert.False(run.Update());
    }

    [Fact]
    public void ChainBreaksWhenAnAllyCrossesItOrTheVictimReachesAnEscape()
    {
        // Both start 1.5 off their block centres, as in B4, so the victim's own block is not an
        // escape.
        float3 ana = West + new float3(1.5f, 0, 1.5f), bia = East + new float3(1.5f, 0, 1.5f);
        using var fight = new Fight(.45f, ana, bia);
        var m = fight.M;
        var run = Direct(fight);
        Player Chain()
        {
            // Puts both players back on their start spots and waits for the chain. The victim is
            // whoever stands exactly at the single chain marker.
            fight.Ana.Move(ana);
            fight.Bia.Move(bia);
            run.Until("fase=Chain", 14);
            return m.At(Assert.Single(m.Markers(BelmontEncounter.ChainMarker))).Equals(fight.Ana.Position) ? fight.Ana : fight.Bia;
        }

        run.Until("BELMONT_90_FIM", 15);
        run.Until("BELMONT_70_CRUZ chefe=" + fight.Boss + " golpe=3/3", 25);
        var victim = Chain();
        var other = victim == fight.Ana ? fight.Bia : fight.Ana;
        // The other steps onto the chain's middle, .6 to its side.
        float2 along = math.normalizesafe(victim.Position.xz - m.At(fight.Boss).xz);
        // Midpoint of boss and victim, shifted 0.6 along the xz perpendicular (-along.y, along.x).
        // An ally standing there must break the chain within 0.1 s.
        other.Move((m.At(fight.Boss) + victim.Position) / 2 + new float3(-along.y, 0, along.x) * .6f);
        run.Until("BELMONT_50_CORRENTE_ROMPIDA", .1);

        victim = Chain();
        // Second way to break it: the victim walks onto a green safe tile.
        victim.Move(m.At(m.Markers(BelmontEncounter.SafeTileMarker)[0]));
        run.Until("BELMONT_50_CORRENTE_ROMPIDA", .1);
    }

    [Fact]
    public void WhipCastPreparesTheBossWhipOnceAndPutsItBack()
    {
        using var fight = new Fight(1, Outside);
        var (world, m, boss) = (fight.World, fight.M, fight.Boss);
        var whip = new BelmontWhipCast();
        // Restore works before any Begin, and Begin on a different boss unit is refused.
        whip.Restore(world, boss);
        Assert.False(whip.Begin(world, fight.Host.Unit(CristinaEncounter.BossPrefab), 1.5f));

        // Begin prepares the boss's cast ability. IsPrepared is true only for that ability entity,
        // not for the boss entity.
        Assert.True(whip.Begin(world, boss, 1.5f));
        fight.Host.Frame();
        var ability = m.GetComponentData<AbilityBar_Shared>(boss).CastAbility.GetEntityOnServer();
        Assert.True(whip.IsPrepared(ability));
        Assert.False(whip.IsPrepared(boss));
        // A second Begin sets the max cast time to 2. Two Restores in a row bring it back to 1.2
        // and unprepare it, so Restore can safely be called twice.
        Assert.True(whip.Begin(world, boss, 2));
        Assert.Equal(2, m.GetComponentData<AbilityCastTimeData>(ability).MaxCastTime.Value);
        whip.Restore(world, boss);
        whip.Restore(world, boss);
        Assert.Equal(1.2f, m.GetComponentData<AbilityCastTimeData>(ability).MaxCastTime.Value);
        Assert.False(whip.IsPrepared(ability));

        // Restore also clears the forced cast group hash to 0.
        Assert.True(whip.Begin(world, boss, 1.5f));
        whip.Restore(world, boss);
        Assert.Equal(0, m.GetComponentData<AbilityBar_Shared>(boss).ForceCastGroup.GuidHash);
        // With the boss destroyed, Restore still puts the ability back to 1.2, and a new Begin is
        // refused.
        Assert.True(whip.Begin(world, boss, 1.5f));
        m.DestroyEntity(boss);
        whip.Restore(world, boss);
        Assert.Equal(1.2f, m.GetComponentData<AbilityCastTimeData>(ability).MaxCastTime.Value);
        Assert.False(whip.Begin(world, boss, 1.5f));
    }

    [Fact]
    public void RouteIsOnePointWhenClearBendsAroundAWallAndFailsWhenCutOff()
    {
        using var host = new Loaded();
        var world = host.Server.World;
        // Arena test: x in [-1140, -1110), z in [-480, -455), and height within 1.5 of 20.
        Func<float3, bool> arena = p => p.x >= -1140 && p.x < -1110 && p.z >= -480 && p.z < -455 && math.abs(p.y - 20) <= 1.5f;
        float3 from = West, to = new(-1117.5f, 20, -472.5f);
        // The list starts with a stray point that TryFind must clear. On a clear line the route is
        // just the target; on failure it is empty.
        var route = new List<float3> { Outside };
        Assert.True(BelmontRoute.TryFind(world, from, to, arena, route));
        Assert.Equal(new[] { to }, route);
        // x -1100 is outside the arena predicate, so no route is found.
        Assert.False(BelmontRoute.TryFind(world, from, new float3(-1100, 20, -472.5f), arena, route));
        Assert.Empty(route);

        using var query = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<TileWorldSingleton>());
        Assert.True(query.TryGetSingleton(out TileWorldSingleton singleton));
        var tiles = singleton.Tiles.WorldCells;
        byte level = TileLayerUtility.GetHeightLevel(20);
        // A solid wall at x -1126..-1124 from z -480 to -459 leaves a gap at z -459..-455. The
        // route must pass through the gap (some point with z > -459) and end at the target.
        tiles.Add(new TileCell { Min = new float2(-1126, -480), Max = new float2(-1124, -459), HeightLevel = level, Flags = MapCollisionFlags.SolidCollision });
        Assert.True(BelmontRoute.TryFind(world, from, to, arena, route));
        Assert.True(route.Count > 1);
        Assert.Equal(to, route[^1]);
        Assert.Contains(route, point => point.z > -459);

        // Closing the gap cuts off the east side entirely, so TryFind fails and empties the route.
        tiles.Add(new TileCell { Min = new float2(-1126, -459), Max = new float2(-1124, -455), HeightLevel = level, Flags = MapCollisionFlags.SolidCollision });
        Assert.False(BelmontRoute.TryFind(world, from, to, arena, route));
        Assert.Empty(route);
    }
}
