/*
 * Tests Tristan's boss encounter on the server and its visuals on the client. The numbered tests
 * load the full plugin and drive frames through Loaded, then check phase logs, chat lines,
 * markers, damage and movement. The Rules fixture instead updates a TristanEncounter of its own on
 * a manual clock, so that each rule is checked in isolation with its events left in the world.
 * Client tests feed chat events and sequence markers into the client world and read the objects
 * and labels that EngineHost records.
 */
using BepInEx.Logging;
using GameHost;
using ProjectM;
using ProjectM.Network;
using ProjectM.Sequencer;
using Stunlock.Core;
using Stunlock.Sequencer;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace WolfDashMechanic.Tests;

public class TristanTests
{
    /// <summary>
    /// Prefab is Tristan's prefab hash, as used to find and instantiate the boss; Leap is the
    /// sequence guid the client tests put on the markers they feed in.
    /// </summary>
    const int Prefab = -1449631170, Leap = 1612669957;
    /// <summary>
    /// A bit mask of buffable flags; every one of them must be set on Tristan while a mechanic
    /// runs.
    /// </summary>
    const long AttackLocks = 0x442000010;
    /// <summary>
    /// East and West stand 6 units on either side of Home along x, so each player starts at the
    /// same distance from the boss.
    /// </summary>
    static readonly float3 Home = new(-1125, 5, -465), East = new(-1119, 5, -465), West = new(-1131, 5, -465);

    /// <summary>
    /// Every test finds the boss the same way: by its prefab, once its registration line is logged.
    /// </summary>
    static Entity Tristan(Loaded host) => host.Boss(Prefab, "TRISTAN_REGISTRADO");

    /// <summary>
    /// A marker names its player through SpawnSequenceForEntity.Target, read on the server with
    /// GetEntityOnServer.
    /// </summary>
    static Entity Target(EntityManager manager, Entity marker) =>
        manager.GetComponentData<SpawnSequenceForEntity>(marker).Target.GetEntityOnServer();

    static float3 At(EntityManager manager, Entity entity) => manager.GetComponentData<Translation>(entity).Value;

    // A player who dies in the dungeon comes back at once as a new character at its entrance (D7).
    static bool Dead(EntityManager manager, Entity character) => !manager.Exists(character) || manager.GetComponentData<Health>(character).IsDead;

    [Fact]
    public void T1_TristanRegistersAndItsHealthPhasesStartTheirMechanics()
    {
        using var host = new Loaded();
        var boss = Tristan(host);
        var ana = host.Server.Join("Ana", at: East);
        var manager = host.Server.EntityManager;
        // A hit past 90% is stopped at the threshold, and the guard phase begins.
        manager.AddComponentData(manager.CreateEntity(), new StatChangeEvent
            { StatType = StatType.Health, Entity = boss, Source = ana.Character, Change = -15000, StatChangeFlags = 2 });
        // A hit of 15000 against 100000 health would reach 85%, past the 90% line; Stillness is
        // the first phase logged.
        Assert.True(host.RunUntil(() => host.Logged("fase=Stillness")));
        Assert.True(host.RunUntil(() => host.Logged("TRISTAN_FIQUE_IMOVEL") && host.Logged("salto=True")));
        // SetHealth takes a fraction of max health: 0.45 reaches the Execution phase, and 0.25 is
        // under the 30% finale.
        manager.SetHealth(boss, .45f);
        Assert.True(host.RunUntil(() => host.Logged("fase=Execution") && host.Logged("TRISTAN_EXECUCAO_SALTO")));
        manager.SetHealth(boss, .25f);
        Assert.True(host.RunUntil(() => host.Logged("fase=Finale") && host.Logged("TRISTAN_FINAL_30")));
    }

    // The guard begins 1.1 s of jump and 3 s of warning after the boss falls under 90%.
    static (Entity Boss, Player Ana, Player Bia) Guard(Loaded host)
    {
        var boss = Tristan(host);
        var ana = host.Server.Join("Ana", at: East);
        var bia = host.Server.Join("Bia", at: West);
        // At 0.85 the boss is past 90% at once; the 7 s limit covers the 1.1 s jump plus the 3 s
        // warning.
        host.Server.EntityManager.SetHealth(boss, .85f);
        Assert.True(host.RunUntil(() => host.Logged("TRISTAN_GUARDA "), 7));
        return (boss, ana, bia);
    }

    static void Walk(Player player, float3 to)
    {
        // Movement input is set before the move, so the guard sees a chosen move; a move with no
        // input counts as drift and is not marked (see Bia in the mark-order rule test).
        player.World.EntityManager.SetComponentData(player.Character, new EntityInput { Movement = new float2(1, 0) });
        player.Move(to);
    }

    [Fact]
    public void T2_GuardMarksThePlayerWhoMoves()
    {
        using var host = new Loaded();
        var (boss, ana, bia) = Guard(host);
        var manager = host.Server.EntityManager;
        // The three warnings arrive in order: preparation, the 3-second countdown, then the
        // 4-second stillness window.
        Assert.Equal(new[] { "System Ana: Tristan se prepara para a guarda. Fique atento.",
            "System Ana: Prepare-se: FIQUE IMÓVEL começa em 3 segundos.", "System Ana: FIQUE IMÓVEL por 4 segundos." }, host.ChatTo("Ana"));
        // During the guard Tristan stays on Home and cannot run.
        Assert.True(math.distance(At(manager, boss).xz, Home.xz) < .05f);
        Assert.Equal(0, manager.GetComponentData<AiMoveSpeeds>(boss).Run.Value);
        // There is one 4.38 marker per joined player: Ana and Bia.
        Assert.Equal(2, manager.Markers(4.38f).Count);

        // Half a unit of chosen movement inside the window is enough to mark Ana.
        Walk(ana, East + new float3(.5f, 0, 0));
        Assert.True(host.RunUntil(() => host.Logged("TRISTAN_MARCADO")));
        Assert.True(host.Logged($"TRISTAN_MARCADO jogador={ana.Character} ordem=1 motivo=movimento"));
        // The chat line to Ana can be read only after one more frame.
        host.Frame();
        Assert.Contains("System Ana: Tristan marcou você. Posição na caçada: 1.", host.ChatTo("Ana"));
        Assert.DoesNotContain(host.ChatTo("Bia"), line => line.Contains("marcou"));
        // A mark spawns two markers: a 12.38 prompt synced to Ana's user alone, and a 12.74 marker
        // aimed at her character.
        var prompt = Assert.Single(manager.Markers(12.38f));
        Assert.Equal(ana.User, Assert.Single(manager.GetBuffer<SyncToUserBuffer>(prompt)).UserEntity);
        Assert.Equal(ana.Character, Target(manager, Assert.Single(manager.Markers(12.74f))));
    }

    [Fact]
    public void T3_HuntDashesToTheMarkedPlayerAndThrustsForHalfTheirHealth()
    {
        using var host = new Loaded();
        var (boss, ana, bia) = Guard(host);
        var manager = host.Server.EntityManager;
        Walk(ana, East + new float3(.5f, 0, 0));
        // The hunt follows the end of the guard; the 6 s limit covers the wait up to the thrust.
        Assert.True(host.RunUntil(() => host.Logged("TRISTAN_CACADA_ESTOCADA"), 6));
        host.Frame();
        Assert.Contains("System Ana: A guarda de Tristan terminou.", host.ChatTo("Ana"));
        // The thrust takes half of Ana's 1000 health, leaving 500; Bia was not marked and keeps
        // all 1000.
        Assert.Equal(500, manager.Health(ana.Character));
        Assert.Equal(1000, manager.Health(bia.Character));
        // Tristan ends its dash between 1.1 and 1.3 units from Ana, with its aggro target set to
        // her.
        Assert.InRange(math.distance(At(manager, boss), ana.Position), 1.1f, 1.3f);
        Assert.Equal(ana.Character, manager.GetComponentData<AggroConsumer>(boss).AggroTarget.GetEntityOnServer());

        // With its only mark dead the hunt ends, and Tristan turns to whoever is left.
        ana.Die();
        // The aimed 12.74 marker disappearing is how the end of the hunt is seen.
        Assert.True(host.RunUntil(() => manager.Markers(12.74f).Count == 0));
        Assert.Equal(bia.Character, manager.GetComponentData<AggroConsumer>(boss).AggroTarget.GetEntityOnServer());
    }

    [Fact]
    public void T4_ExecutionMarksAPlayerDrawsTheLaneAndStrikes()
    {
        using var host = new Loaded();
        var boss = Tristan(host);
        var ana = host.Server.Join("Ana", at: East);
        var bia = host.Server.Join("Bia", at: West);
        var manager = host.Server.EntityManager;
        manager.SetHealth(boss, .45f);
        // The mark may land on either player; the single 4 marker names which one, and the rest of
        // the test follows that choice.
        Assert.True(host.RunUntil(() => host.Logged("TRISTAN_EXECUCAO_MARCA"), 7));
        var target = Target(manager, Assert.Single(manager.Markers(4f)));
        var (marked, other) = target == ana.Character ? (ana, bia) : (bia, ana);
        var (victim, bystander) = (marked.Character, other.Character);
        // The lane marker sits on the marked player. Its rotation carries the lane's other end,
        // which must decode to Tristan's position within 0.01.
        var lane = Assert.Single(manager.Markers(4.53f));
        Assert.Equal(marked.Position, At(manager, lane));
        float3 origin = TristanSignal.DecodeLineOrigin(At(manager, lane), manager.GetComponentData<Rotation>(lane).Value);
        Assert.True(math.distance(origin, At(manager, boss)) < .01f);
        host.Frame();
        Assert.Contains($"System {marked.Name}: Execução de Tristan! Você está marcado e precisa ser salvo em 4 segundos.", host.ChatTo(marked.Name));
        Assert.Contains($"System {other.Name}: Execução de Tristan! Fique entre ele e o jogador marcado para interromper o ataque.", host.ChatTo(other.Name));

        // The marked player is held where the mark fell.
        var anchor = marked.Position;
        // Moving the marked player 3 units away is undone: they are put back on the exact anchor.
        marked.Move(anchor + new float3(0, 0, 3));
        Assert.True(host.RunUntil(() => marked.Position.Equals(anchor)));
        // Nobody stands between them, so the strike resolves and kills only the marked player.
        Assert.True(host.RunUntil(() => host.Logged("TRISTAN_EXECUCAO_RESOLVIDA"), 5));
        host.Frame();
        Assert.True(Dead(manager, victim));
        Assert.False(Dead(manager, bystander));
        Assert.Contains($"System {marked.Name}: A marca de execução do Tristan terminou.", host.ChatTo(marked.Name));
    }

    [Fact]
    public void T5_FinaleCircleSparesTheLoneTargetAndTheDashKillsWhoStandsInItsWay()
    {
        using var host = new Loaded();
        var boss = Tristan(host);
        var ana = host.Server.Join("Ana", at: East);
        var bia = host.Server.Join("Bia", at: West);
        var manager = host.Server.EntityManager;
        manager.SetHealth(boss, .25f);
        Assert.True(host.RunUntil(() => host.Logged("TRISTAN_FINAL_30")));
        // The finale's circle marker, tagged 4.19, appears within 4 s of the phase line.
        Assert.True(host.RunUntil(() => manager.Markers(4.19f).Count == 1, 4));
        host.Frame();
        // The target is whichever player was told to stand alone in the blue circle.
        var target = host.ChatTo("Ana").Any(line => line.Contains("fique sozinho no círculo azul")) ? ana : bia;
        var other = target == ana ? bia : ana;
        var site = At(manager, manager.Markers(4.19f)[0]);
        // The circle is placed 3.25 or 5.25 units from its target, rounded to two decimals.
        Assert.Contains(Math.Round(math.distance(site, target.Position), 2), new[] { 3.25, 5.25 });
        var (survivor, victim) = (target.Character, other.Character);
        target.Move(site);
        // The other player stands 30% of the way from Tristan to the circle, on the dash path.
        other.Move(math.lerp(At(manager, boss), site, .3f));
        Assert.True(host.RunUntil(() => host.Logged("TRISTAN_FINAL_DASH"), 5));
        // The dash hits one player, the one in its way; the target standing in its circle
        // survives.
        Assert.True(host.Logged($"TRISTAN_FINAL_DASH alvo={target.Character} atingidos=1"));
        Assert.True(Dead(manager, victim));
        Assert.False(Dead(manager, survivor));
    }

    [Fact]
    public void T6_TristanDealsNoDamageAndCastsNothingWhileItsMechanicRuns()
    {
        using var host = new Loaded();
        var boss = Tristan(host);
        var ana = host.Server.Join("Ana", at: East);
        var manager = host.Server.EntityManager;
        // Each call raises one health change of −50 from Tristan onto Ana.
        void Strike() => manager.AddComponentData(manager.CreateEntity(), new StatChangeEvent
            { StatType = StatType.Health, Entity = ana.Character, Source = boss, Change = -50 });
        Strike();
        host.Run(.1);
        // Outside a mechanic the hit lands: 1000 − 50 = 950.
        Assert.Equal(950, manager.Health(ana.Character));

        manager.SetHealth(boss, .85f);
        Assert.True(host.RunUntil(() => host.Logged("TRISTAN_FIQUE_IMOVEL")));
        // Forces a cast on Tristan and raises a cast-start event; while the mechanic runs, both
        // must be cleared.
        manager.SetComponentData(boss, new AbilityBar_Shared { ForceCastGroup = new PrefabGUID(123), SyncedIsCasting = true });
        manager.AddComponentData(manager.CreateEntity(), new AbilityCastStartedEvent { Character = boss });
        Strike();
        Assert.True(host.RunUntil(() => manager.GetComponentData<AbilityBar_Shared>(boss) is { ForceCastGroup.GuidHash: 0, SyncedIsCasting: false }));
        // The second strike, made during the mechanic, is dropped, so Ana's health stays at 950.
        Assert.Equal(950, manager.Health(ana.Character));
        // All bits of AttackLocks must be set, whatever other flags are also on.
        Assert.Equal(AttackLocks, manager.GetComponentData<BuffableFlagState>(boss).Value._Value & AttackLocks);
        // The walk speed is held at 0 as well as the run speed.
        Assert.Equal(0, manager.GetComponentData<AiMoveSpeeds>(boss).Walk.Value);
    }

    [Fact]
    public void T7_WipeHealsTristanAndTheNextAttemptStartsOver()
    {
        using var host = new Loaded();
        var boss = Tristan(host);
        var ana = host.Server.Join("Ana", at: East);
        var manager = host.Server.EntityManager;
        manager.SetHealth(boss, .85f);
        Assert.True(host.RunUntil(() => host.Logged("TRISTAN_FIQUE_IMOVEL")));
        // The wipe is seen by Tristan's encounter or first by the room reset (D3); either way the attempt starts over.
        ana.Die();
        // After the wipe, health returns to the full 100000 and the run speed to 4.
        Assert.True(host.RunUntil(() => manager.Health(boss) == 100000 && manager.GetComponentData<AiMoveSpeeds>(boss).Run.Value == 4));

        host.Server.Join("Bia", at: West);
        manager.SetHealth(boss, .85f);
        // The second attempt logs Stillness and its jump again, so the phase progress was reset.
        Assert.True(host.RunUntil(() => host.Log.Count(line => line.Contains("fase=Stillness")) == 2));
        Assert.Equal(2, host.Log.Count(line => line.Contains("salto=True")));
    }

    [Fact]
    public void T8_ClientOverlayShowsTheGuardFromChatAndTheMarkFromItsMarker()
    {
        using var host = new Loaded(client: true);
        // The guard overlay starts from the system chat line alone, with no server marker.
        host.Client.Receive(new ChatMessageServerEvent { MessageType = ServerChatMessageType.System, MessageText = new("FIQUE IMÓVEL por 4 segundos.") });
        Assert.True(host.RunUntil(() => Label() == "FIQUE IMÓVEL", 1));
        Assert.True(host.Logged("TRISTAN_CLIENTE_GUARDA recebida_pelo_chat=True"));
        Assert.True(host.Logged("TRISTAN_CLIENTE_OVERLAY criado=True"));
        Assert.Contains(EngineHost.Objects, o => o.name == "WolfDashMechanic.TristanOverlay");

        // A Leap marker on the local character, tagged 12.38, switches the label to the mark.
        host.Client.Receive(new SpawnSequenceForEntity { SequenceGuid = new(Leap), Target = new(false, host.Client.Local.Character) },
            host.Client.Local.Position, quaternion.identity, 12.38f);
        Assert.True(host.RunUntil(() => Label() == "MARCADO POR TRISTAN", 1));
    }

    /// <summary>
    /// Returns the text of the last label drawn, or null when no label was drawn.
    /// </summary>
    static string Label() => EngineHost.Draws.LastOrDefault(draw => draw.Kind == "Label")?.Text;

    static List<Entity> Instances(World world, string prefab)
    {
        var manager = world.EntityManager;
        // Resolves the sequence prefab by name to its entity, then keeps the instances whose
        // Prefab is that entity.
        var sequence = PrefabCollectionSystem.GetPrefabLookupMap(world).GuidToEntityMap[GameData.Guid(prefab)];
        using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<SequenceInstance>());
        return query.ToEntityArray(Allocator.Temp).Where(e => manager.GetComponentData<SequenceInstance>(e).Prefab == sequence).ToList();
    }

    [Fact]
    public void T9_ClientPlaysTheTauntOnTristanInPlaceOfTheGuardPose()
    {
        using var host = new Loaded(client: true);
        var manager = host.Client.World.EntityManager;
        // The boss is built from Tristan's prefab in the client world and placed at Home.
        var boss = manager.Instantiate(PrefabCollectionSystem.GetPrefabLookupMap(host.Client.World).GuidToEntityMap[new PrefabGUID(Prefab)]);
        manager.SetComponentData(boss, new Translation { Value = Home });
        // Feeds the guard pose sequence, tagged 7.13, aimed at the boss; the client plays the
        // taunt on the boss in its place.
        var pose = host.Client.Receive(new SpawnSequenceForEntity { SequenceGuid = new(-613539379), Target = new(false, boss), Scale = 1 },
            Home, quaternion.identity, 7.13f);
        Assert.True(host.RunUntil(() => host.Logged($"TRISTAN_POSE_AGGRO chefe={boss}"), 1));
        var taunt = Assert.Single(Instances(host.Client.World, "SEQ_Tristan_Taunt"));
        // The taunt's first blackboard element is the boss it plays on.
        Assert.Equal(boss, manager.GetBuffer<BlackboardElement>(taunt)[0].Entity);
        var native = manager.GetComponentData<SpawnSequenceForEntity>(pose);
        // The native pose instance is flagged for destruction and its scale is set to 0.
        Assert.True(manager.GetComponentData<SequenceInstance>(native.SequenceInstance.Id).ShouldDestroy);
        Assert.Equal(0, native.Scale);

        // Removing the pose marker must also end the taunt.
        manager.DestroyEntity(pose);
        Assert.True(host.RunUntil(() => manager.GetComponentData<SequenceInstance>(taunt).ShouldDestroy, 1));
    }

    [Fact]
    public void T10_ClientShieldsAMarkedPlayerAndDrawsRingsOnceTheNativeShieldEnds()
    {
        using var host = new Loaded(client: true);
        var manager = host.Client.World.EntityManager;
        var bia = GameData.BuildPlayer(host.Client.World, "Bia", 2, West);
        // A Leap marker tagged 12.74 on Bia makes the client play the native shield sequence on
        // her.
        var mark = host.Client.Receive(new SpawnSequenceForEntity { SequenceGuid = new(Leap), Target = new(false, bia.Character) },
            West, quaternion.identity, 12.74f);
        Assert.True(host.RunUntil(() => host.Logged($"TRISTAN_EGIDE_VISUAL jogador={bia.Character} nativa=True"), 1));
        var shield = Assert.Single(Instances(host.Client.World, "SEQ_Tristan_Shield"));
        Assert.Equal(bia.Character, manager.GetBuffer<BlackboardElement>(shield)[0].Entity);

        // Once the native shield is gone, the client draws its own rings, centred 1 unit above
        // Bia.
        manager.DestroyEntity(shield);
        GameObject Rings() => EngineHost.Objects.FirstOrDefault(o => o.name == "TristanPhantomAegis");
        Assert.True(host.RunUntil(() => Rings() != null, 1));
        Assert.Equal(new Vector3(West.x, West.y + 1, West.z), Rings().transform.position);
        var arcs = EngineHost.Objects.Where(o => o.transform.parent == Rings().transform).ToList();
        // The rings are three child arcs of 40 points each.
        Assert.Equal(3, arcs.Count);
        Assert.All(arcs, arc => Assert.Equal(40, arc.GetComponent<LineRenderer>().positionCount));

        // The rings last only as long as the mark that started them.
        manager.DestroyEntity(mark);
        Assert.True(host.RunUntil(() => Rings() == null, 1));
    }

    [Fact]
    public void T11_PlayerShieldAbsorbsFifteenHundredForSixSecondsAndNpcShieldsKeepTheirs()
    {
        using var host = new Loaded();
        var ana = host.Server.Join("Ana", at: East);
        var manager = host.Server.EntityManager;
        // An NPC owner is used to check that only shields owned by players are changed.
        var npc = manager.Instantiate(PrefabCollectionSystem.GetPrefabLookupMap(host.Server.World).GuidToEntityMap[GameData.Guid("Unit_Paladino")]);
        Entity Shield(Entity owner)
        {
            // Each shield is a new buff from prefab 1050324275, with its owner set and SpawnTag
            // added so that the next frame sees it as just spawned.
            var buff = manager.Instantiate(PrefabCollectionSystem.GetPrefabLookupMap(host.Server.World).GuidToEntityMap[new PrefabGUID(1050324275)]);
            manager.SetComponentData(buff, new EntityOwner { Owner = owner });
            manager.AddComponent<SpawnTag>(buff);
            return buff;
        }
        var own = Shield(ana.Character);
        var foreign = Shield(npc);
        host.Frame();
        // A player's shield absorbs 1500 for 6 s; the NPC's shield keeps 400 for 3 s.
        Assert.Equal((1500f, 6f), (manager.GetComponentData<AbsorbBuff>(own).AbsorbCap, manager.GetComponentData<LifeTime>(own).Duration));
        Assert.Equal((400f, 3f), (manager.GetComponentData<AbsorbBuff>(foreign).AbsorbCap, manager.GetComponentData<LifeTime>(foreign).Duration));
    }

    // Rules: an encounter of the test's own on the spawned boss, updated on a clock of chosen seconds. No frame runs, so
    // the registered encounter stays still, and chat events, hits and markers stay in the world to be read.
    sealed class Rules : IDisposable
    {
        public readonly Loaded Host = new();
        public readonly Entity Boss;
        public readonly TristanEncounter Tristan;
        public World World => Host.Server.World;
        public EntityManager Manager => World.EntityManager;
        /// <summary>
        /// The manual clock in seconds; only Until moves it forward.
        /// </summary>
        public double Now;

        public Rules()
        {
            Boss = TristanTests.Tristan(Host);
            // The encounter gets the floor data of arena 107 around Home, a floor lookup method
            // found by reflection in the Uriel assembly, and a log source of its own whose name
            // Count filters on.
            var floors = Arena.Floors(107, Home);
            var floorAt = typeof(Uriel.Core).Assembly.GetType("Uriel.Services.CastleFloorIndex").GetMethod("TryFloorAt");
            Tristan = new TristanEncounter(new ManualLogSource("TristanRegra"), floors.Heart, floors.RoomAt, floorAt, floors.Room, Home);
        }

        public Player Join(string name, float3 at) => Host.Server.Join(name, at: at);

        // Updates every 50 ms of the clock until the condition holds (false after the limit).
        public bool Until(Func<bool> done, double limit = 8)
        {
            // The limit counts from the current clock, and done is checked before every step, so a
            // condition that already holds costs no update. With a limit of 0.1, there is room for
            // about two 50 ms steps.
            for (double end = Now + limit; !done(); )
            {
                if (Now >= end) return false;
                Tristan.Update(World, Boss, Now += .05, true);
            }
            return true;
        }

        /// <summary>
        /// Counts only lines from this fixture's own log source, so lines written by the plugin's
        /// registered encounter are left out.
        /// </summary>
        public int Count(string text) => Host.Log.Count(line => line.Contains(":TristanRegra]") && line.Contains(text));

        public List<string> Told(Player player)
        {
            // Matches each chat event to a player by the first user in its sync buffer.
            using var query = Manager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>(), ComponentType.ReadOnly<SyncToUserBuffer>());
            return query.ToEntityArray(Allocator.Temp).Where(e => Manager.GetBuffer<SyncToUserBuffer>(e)[0].UserEntity == player.User)
                .Select(e => Manager.GetComponentData<ChatMessageServerEvent>(e).MessageText.ToString()).ToList();
        }

        public void Dispose() => Host.Dispose();
    }

    [Fact]
    public void PhasesStartAtTheLowestThresholdReachedOnlyGoForwardAndACrossingEndsTheRunningStage()
    {
        using var rules = new Rules();
        var manager = rules.Manager;
        rules.Join("Ana", East);
        manager.SetHealth(rules.Boss, .91f);
        // At 91% no phase starts, even after a second of updates.
        Assert.False(rules.Until(() => rules.Count("TRISTAN_FASE") > 0, 1));
        manager.SetHealth(rules.Boss, .85f);
        // The guard's pose marker, tagged 7.13, appears within 3 s of crossing 90%.
        Assert.True(rules.Until(() => manager.Markers(7.13f).Count == 1, 3));
        Assert.Equal(1, rules.Count("fase=Stillness"));

        // From the guard straight under 30%: the finale, not the execution; the guard's pose goes with its stage.
        manager.SetHealth(rules.Boss, .25f);
        // The finale begins within two steps of crossing 30%.
        Assert.True(rules.Until(() => rules.Count("TRISTAN_FINAL_30") == 1, .1));
        Assert.Equal(1, rules.Count("fase=Finale"));
        Assert.Equal(0, rules.Count("fase=Execution"));
        Assert.Empty(manager.Markers(7.13f));

        // Healed back to 45%: the execution phase does not come back.
        manager.SetHealth(rules.Boss, .45f);
        // A full second of updates runs; only the two phase lines already logged remain.
        rules.Until(() => false, 1);
        Assert.Equal(2, rules.Count("TRISTAN_FASE"));
    }

    [Fact]
    public void GuardMarksChosenMovesAndDodgesOnlyAndTheHuntFollowsTheMarkOrder()
    {
        using var rules = new Rules();
        var manager = rules.Manager;
        var ana = rules.Join("Ana", East);
        var bia = rules.Join("Bia", West);
        var caio = rules.Join("Caio", Home + new float3(0, 0, 6));
        var duda = rules.Join("Duda", Home - new float3(0, 0, 6));
        manager.SetHealth(rules.Boss, .85f);
        // There is one stillness marker per player, four in all, before anyone moves.
        Assert.True(rules.Until(() => manager.Markers(4.38f).Count == 4));

        // Caio is knocked back, Duda is moved by force and Bia drifts with no input: none of them chose to move.
        var knockback = manager.CreateEntity();
        manager.AddComponent<Knockback>(knockback);
        manager.GetBuffer<BuffBuffer>(caio.Character).Add(new BuffBuffer { Entity = knockback });
        manager.SetComponentData(duda.Character, new BuffableFlagState { Value = new ModifiableLong { _Value = 16 } });
        foreach (var player in new[] { ana, caio, duda }) Walk(player, player.Position + new float3(.5f, 0, 0));
        bia.Move(West + new float3(.5f, 0, 0));
        // Only Ana's chosen move is marked.
        Assert.True(rules.Until(() => rules.Count("TRISTAN_MARCADO") == 1, .2));
        // A dodge reported for Bia marks her second, with the reason esquiva.
        rules.Tristan.ObserveDodge(rules.World, bia.Character, rules.Now);
        Assert.True(rules.Until(() => rules.Count("TRISTAN_CACADA ") == 1, 5));
        Assert.Equal(1, rules.Count($"TRISTAN_MARCADO jogador={ana.Character} ordem=1 motivo=movimento"));
        Assert.Equal(1, rules.Count($"TRISTAN_MARCADO jogador={bia.Character} ordem=2 motivo=esquiva"));
        Assert.Equal(2, rules.Count("TRISTAN_MARCADO"));
        Assert.Contains("Tristan marcou você. Posição na caçada: 2.", rules.Told(bia));
        // The hunt starts with the first player in mark order.
        Assert.Equal(1, rules.Count($"alvo={ana.Character} ordem=1"));

        ana.Die();
        // With Ana dead, the hunt moves to Bia, second in order, within two steps.
        Assert.True(rules.Until(() => rules.Count($"TRISTAN_CACADA chefe={rules.Boss} alvo={bia.Character} ordem=2") == 1, .2));
    }

    [Fact]
    public void ExecutionIsStoppedByAPlayerInTheLaneElseItStrikesTheTarget()
    {
        using var rules = new Rules();
        var manager = rules.Manager;
        var players = new[] { rules.Join("Ana", East), rules.Join("Bia", West) };
        manager.SetHealth(rules.Boss, .45f);
        (Player Target, Player Other) Marked()
        {
            var target = Target(manager, Assert.Single(manager.Markers(4f)));
            return (players.Single(p => p.Character == target), players.Single(p => p.Character != target));
        }

        Assert.True(rules.Until(() => rules.Count("TRISTAN_EXECUCAO_MARCA") == 1, 5));
        var (marked, rescuer) = Marked();
        // While the execution runs, input from the marked player is blocked.
        Assert.True(rules.Tristan.BlocksExecutionInput(manager, rules.Boss, marked.Character, rules.Now));
        // Standing halfway between Home and the marked player puts the rescuer in the lane, which
        // stops the execution within two steps and releases the input block.
        rescuer.Move(math.lerp(Home, marked.Position, .5f));
        Assert.True(rules.Until(() => rules.Count("TRISTAN_EXECUCAO_INTERCEPTADA") == 1, .1));
        Assert.Contains("A execução do Tristan foi interceptada.", rules.Told(marked));
        Assert.False(rules.Tristan.BlocksExecutionInput(manager, rules.Boss, marked.Character, rules.Now));
        // An intercepted execution records no hit on the marked player.
        Assert.Empty(manager.Hits(marked.Character));

        // The next cast, 12 s after the first, warns and marks again where the boss stands; nobody steps in.
        rescuer.Move(rescuer == players[0] ? East : West);
        // The rescuer is back at its start and out of the lane; the next cast is awaited for up to
        // 12 s, and Marked is read again because the mark may fall on the other player.
        Assert.True(rules.Until(() => rules.Count("TRISTAN_EXECUCAO_MARCA") == 2, 12));
        (marked, _) = Marked();
        Assert.True(rules.Until(() => rules.Count("TRISTAN_EXECUCAO_RESOLVIDA") == 1, 4.1));
        // The unstopped strike is a single hit of −10000 on the marked player.
        Assert.Equal(-10000, Assert.Single(manager.Hits(marked.Character)).Change);
        // The execution's jump is logged only once across both casts.
        Assert.Equal(1, rules.Count("TRISTAN_EXECUCAO_SALTO"));
    }

    [Fact]
    public void FinaleKillsATargetOutsideItsCircleEveryoneInACrowdedOneAndAGroupCircleOfOne()
    {
        using var rules = new Rules();
        var manager = rules.Manager;
        // In the four corners, far from every dash between the others.
        var players = new[] { (-12, -12), (12, -12), (-12, 12), (12, 12) }
            .Select((c, i) => rules.Join("P" + i, Home + new float3(c.Item1, 0, c.Item2))).ToArray();
        // The characters are kept for the final check that all four died.
        var characters = players.Select(p => p.Character).ToArray();
        // At 0.95 the boss is above every threshold, so the finale begins only through the
        // StartFinale call below.
        manager.SetHealth(rules.Boss, .95f);
        rules.Until(() => false, .3);
        Assert.True(rules.Tristan.StartFinale(rules.World, rules.Boss, rules.Now, true));
        float3 Circle() => At(manager, Assert.Single(manager.Markers(4.19f)));
        Player Next()
        {
            Assert.True(rules.Until(() => manager.Markers(4.19f).Count == 1, 7));
            // A circle's target is taken to be the living player nearest to it.
            return players.Where(p => !Dead(manager, p.Character)).MinBy(p => math.distance(p.Position, Circle()));
        }
        // Waits until the running total of dash lines reaches dashes, giving each dash at most 4.3
        // s.
        void Resolve(int dashes) => Assert.True(rules.Until(() => rules.Count("TRISTAN_FINAL_DASH") == dashes, 4.3));

        // The first target is left standing where it is, outside its circle, and dies.
        var outside = Next();
        Resolve(1);
        Assert.True(Dead(manager, outside.Character));

        var crowded = Next();
        var guest = players.First(p => p != crowded && !Dead(manager, p.Character));
        // The second target and a guest both stand in the circle; the dash hits both, and both
        // die.
        crowded.Move(Circle());
        guest.Move(Circle() + new float3(.5f, 0, 0));
        Resolve(2);
        Assert.True(Dead(manager, crowded.Character) && Dead(manager, guest.Character));
        Assert.Equal(1, rules.Count($"alvo={crowded.Character} atingidos=2"));

        // The last living player stands alone in its circle and survives the third dash.
        var last = Next();
        last.Move(Circle());
        Resolve(3);
        Assert.False(Dead(manager, last.Character));
        // After the third dash a group circle, tagged 6.19, appears.
        Assert.True(rules.Until(() => manager.Markers(6.19f).Count == 1, .1));
        last.Move(At(manager, manager.Markers(6.19f)[0]));
        // One player in the group circle is short of the two it needs: the player inside is hit
        // and told why.
        Assert.True(rules.Until(() => rules.Count("TRISTAN_FINAL_GRUPO dentro=1 atingidos=1") == 1, 6.1));
        Assert.Contains("O círculo precisava de pelo menos 2 jogadores!", rules.Told(last));
        Assert.All(characters, character => Assert.True(Dead(manager, character)));
    }

    [Fact]
    public void AWipeRestoresTristanAndStartsThePhasesOverAndAFullHealthBossWithoutATargetIsAbandoned()
    {
        using var rules = new Rules();
        var manager = rules.Manager;
        var ana = rules.Join("Ana", East);
        // Aggro toward Ana is added so that the wipe can be seen to clear it.
        manager.GetBuffer<AggroBuffer>(rules.Boss).Add(new AggroBuffer { Entity = ana.Character, IsPlayer = true, Weight = 5 });
        manager.SetHealth(rules.Boss, .85f);
        // Tristan rises above Home's height of 5 during the guard's jump.
        Assert.True(rules.Until(() => At(manager, rules.Boss).y > 6, 1));
        ana.Die();
        // After the wipe, full health and max recovery health are back, Tristan stands on Home,
        // aggro is empty and the run speed is 4.
        Assert.True(rules.Until(() => rules.Count("TRISTAN_TENTATIVA_REINICIADA") == 1, .1));
        var health = manager.GetComponentData<Health>(rules.Boss);
        Assert.Equal((100000f, 100000f), (health.Value, health.MaxRecoveryHealth));
        Assert.Equal(Home, At(manager, rules.Boss));
        Assert.Equal(0, manager.GetBuffer<AggroBuffer>(rules.Boss).Length);
        Assert.Equal(4, manager.GetComponentData<AiMoveSpeeds>(rules.Boss).Run.Value);

        rules.Join("Bia", West);
        manager.SetHealth(rules.Boss, .85f);
        // A new attempt repeats the guard and its jump, so salto=True and Stillness are each
        // logged a second time.
        Assert.True(rules.Until(() => rules.Count("salto=True") == 2, 1));
        Assert.Equal(2, rules.Count("fase=Stillness"));
        // Full health also restarts the attempt, within two steps.
        manager.SetHealth(rules.Boss, 1);
        Assert.True(rules.Until(() => rules.Count("TRISTAN_TENTATIVA_REINICIADA") == 2, .1));

        manager.SetHealth(rules.Boss, 0);
        // With the boss at 0 health, Update returns false.
        Assert.False(rules.Tristan.Update(rules.World, rules.Boss, rules.Now, true));
    }

    [Fact]
    public void ClientOverlayFollowsTheSystemChatLines()
    {
        using var host = new Loaded(client: true);
        // Each system line sets the label it maps to, and null means no label. The end of the
        // execution mark falls back to the guard label, and the end of the guard or the hunt
        // clears it.
        foreach (var (line, shown) in new[]
        {
            ("FIQUE IMÓVEL por 4 segundos.", "FIQUE IMÓVEL"),
            ("Tristan marcou você. Posição na caçada: 2.", "MARCADO POR TRISTAN"),
            ("A marca de execução do Tristan terminou.", "FIQUE IMÓVEL"),
            ("A guarda de Tristan terminou.", null),
            ("Execução de Tristan! Você está marcado e precisa ser salvo em 4 segundos.", "MARCADO POR TRISTAN"),
            ("Tristan encerrou a caçada.", null),
            ("FIQUE IMÓVEL por 4 segundos.", "FIQUE IMÓVEL"),
        })
        {
            host.Client.Receive(new ChatMessageServerEvent { MessageType = ServerChatMessageType.System, MessageText = new(line) });
            // The chat line is passed as the assert message, so a failure names it.
            Assert.True(host.RunUntil(() => Label() == shown, 1), line);
        }
        // A dead player sees no warning.
        var manager = host.Client.World.EntityManager;
        // Health is a struct, so it is read, changed and written back.
        var health = manager.GetComponentData<Health>(host.Client.Local.Character);
        health.IsDead = true;
        manager.SetComponentData(host.Client.Local.Character, health);
        Assert.True(host.RunUntil(() => Label() == null, 1));
    }

    [Fact]
    public void ClientDrawsTristanCirclesAndTheExecutionLaneFromTheirMarkers()
    {
        using var host = new Loaded(client: true);
        // These markers have no target; only their position, rotation and tag decide what is
        // drawn.
        var hidden = new SpawnSequenceForEntity { SequenceGuid = new(Leap) };
        float3 blue = Home + new float3(4, 0, 0), green = Home - new float3(4, 0, 0);
        host.Client.Receive(hidden, blue, quaternion.identity, 4.19f);
        host.Client.Receive(hidden, green, quaternion.identity, 6.19f);
        // The lane's start is packed into the rotation with EncodeLineOrigin, the form T4 reads
        // back with DecodeLineOrigin.
        host.Client.Receive(hidden, East, TristanSignal.EncodeLineOrigin(Home, East), 4.53f);
        List<LineRenderer> Lines() => EngineHost.Objects.Where(o => o.name == "TristanAviso").Select(o => o.GetComponent<LineRenderer>()).ToList();
        Assert.True(host.RunUntil(() => Lines().Count == 3, 1));

        // Measures from a drawn point to p raised by 0.08, the height at which these lines are
        // drawn.
        float Far(Vector3 v, float3 p) => math.distance(new float3(v.x, v.y, v.z), p + new float3(0, .08f, 0));
        // A ring's radius is taken as the farthest of its points from the centre.
        float Radius(LineRenderer ring, float3 center) => Enumerable.Range(0, ring.positionCount).Max(i => Far(ring.GetPosition(i), center));
        var lines = Lines();
        // Rings have 64 points: radius 1.25 around the blue marker and 3 around the green. The
        // lane is the one two-point line, running from Home to East.
        Assert.Equal(1.25f, Radius(lines.Single(l => l.positionCount == 64 && Radius(l, blue) < 2), blue), 3);
        Assert.Equal(3f, Radius(lines.Single(l => l.positionCount == 64 && Radius(l, green) < 4), green), 3);
        var lane = lines.Single(l => l.positionCount == 2);
        Assert.True(Far(lane.GetPosition(0), Home) < .01f);
        Assert.True(Far(lane.GetPosition(1), East) < 1e-4f);
    }
}
