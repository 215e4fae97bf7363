/*
 * Tests the Angel encounter in two ways. Job tests start a Loaded host with the plug-in and let
 * the encounter run on a real clock, waiting on log lines, chat lines and component values. Rule
 * tests build a Bench that loads the plug-in assembly, spawns the Angel at Spot, builds an
 * AngelWave directly and advances it 50 ms at a time after each server frame, so every interval is
 * exact. Static helpers find units by prefab, pick warning spears by lifetime, set health, count
 * chat lines and rebuild the relay geometry from the paused Angel. Each test wounds the Angel to a
 * health fraction to open a phase, then steers players and checks what gets logged.
 */
using System.Reflection;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GameHost;
using ProjectM;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Uriel.Services;
using Xunit;

namespace WolfDashMechanic.Tests;

// The Angel of plot 86 (santuario room of layout.json, 35 x 30 at y 10). Job tests run the loaded
// program in real time (the encounter times itself with Stopwatch); rule tests drive the wave's own
// Update at chosen times on the game's world.
public class AngelTests
{
    /// <summary>
    /// Spot is where the Angel stands and where resets must return it (A3, A10 and the failed-seals
    /// rule assert it). Inside is the point players join at within the room. Below lies outside and
    /// lower, and a locked-out player must end up back exactly on it.
    /// </summary>
    static readonly float3 Spot = new(-1537.5f, 10, -697.5f), Inside = new(-1542.5f, 10, -692.5f), Below = new(-1515, 4, -680);
    /// <summary>
    /// Bit mask checked against the Angel's BuffableFlagState: while the Angel is paused all of
    /// these bits must be set, and after it is restored none of them.
    /// </summary>
    const long Locks = 0x442000010;
    /// <summary>
    /// Lifetime that tells stripe warnings apart from other spear marks in Marks. The seals rule
    /// uses it as the delay before a stripe hits: 20 stripe steps of about 0.353 s plus this value.
    /// </summary>
    const float StripeLife = 2.352941f;

    static List<Entity> Units(EntityManager m, int prefab)
    {
        // The query is disposed when the method returns; the filtered List is built before that,
        // so callers never hold the Temp array.
        using var query = m.CreateEntityQuery(ComponentType.ReadOnly<PrefabGUID>());
        // Every entity carrying PrefabGUID is scanned and kept when its hash equals prefab.
        // Callers such as Single() then assert how many there are.
        return query.ToEntityArray(Allocator.Temp).Where(e => m.GetComponentData<PrefabGUID>(e).GuidHash == prefab).ToList();
    }

    // The spear copies the Angel placed as warnings of that lifetime.
    static List<Entity> Marks(EntityManager m, float life) =>
        Units(m, AngelWave.SpearPrefab).Where(e => math.abs(m.GetComponentData<LifeTime>(e).Duration - life) < 0.01f).ToList();

    /// <summary>
    /// Reads the Translation position, which the tests compare exactly with Spot, Inside or Below.
    /// </summary>
    static float3 At(EntityManager m, Entity e) => m.GetComponentData<Translation>(e).Value;

    /// <summary>
    /// With the default max of 0 only the current value changes, so Wound leaves the maximum alone.
    /// Any positive max also raises both maximum fields.
    /// </summary>
    static void SetHealth(EntityManager m, Entity e, float value, float max = 0)
    {
        var health = m.GetComponentData<Health>(e);
        // The chained assignment stores max in MaxRecoveryHealth first, then wraps that same value
        // into MaxHealth.
        if (max > 0) health.MaxHealth = new(health.MaxRecoveryHealth = max);
        health.Value = value;
        m.SetComponentData(e, health);
    }

    /// <summary>
    /// Current and maximum health both become the given value, so a 1000 player starts full and the
    /// damage asserts (350, 920) are absolute.
    /// </summary>
    static Player Join(Server server, string name, float3 at, float health)
    {
        var player = server.Join(name, at: at);
        SetHealth(server.EntityManager, player.Character, health, health);
        return player;
    }

    /// <summary>
    /// Matches the substring " name: text", so a text prefix counts every message that starts with
    /// it. A2 counts all Angel messages to one player this way.
    /// </summary>
    static int Told(Server server, string name, string text) => server.Chat.Count(line => line.Contains($" {name}: {text}"));

    /// <summary>
    /// Takes the first BuffBuffer entry with that hash whose entity still exists. With none,
    /// FirstOrDefault yields the default element, so the result is Entity.Null.
    /// </summary>
    static Entity BuffOn(EntityManager m, Entity unit, int buff) =>
        m.GetBuffer<BuffBuffer>(unit).ToArray().FirstOrDefault(b => b.PrefabGuid.GuidHash == buff && m.Exists(b.Entity)).Entity;

    // The relay as the paused Angel shows it: its spot, the beam's way and side, and the solo rune beside the lane.
    static (float3 Origin, float3 Ahead, float3 Side, float3 Rune) Relay(EntityManager m, Entity angel, float life)
    {
        // Local +z rotated by the Angel's rotation gives the world direction the beam points
        // along.
        float3 origin = At(m, angel), ahead = math.rotate(m.GetComponentData<Rotation>(angel).Value, new float3(0, 0, 1));
        // (x, z) becomes (-z, x), a horizontal perpendicular. For example, ahead (0,0,1) gives
        // side (-1,0,0), and their dot product is 0.
        float3 side = new(-ahead.z, 0, ahead.x);
        // Absolute sideways distance of an entity from the beam line through the Angel.
        float Off(Entity e) => math.abs(math.dot(At(m, e) - origin, side));
        // Picks the mark of that lifetime farthest from the lane. Last throws when no such mark
        // exists.
        var rune = Marks(m, life).OrderBy(Off).Last();
        // The rune is only reported when it sits more than 2 units off the lane; otherwise the
        // zero vector is returned.
        return (origin, ahead, side, Off(rune) > 2 ? At(m, rune) : default);
    }

    // The server with the plug-in loaded and plot 86 running: its Angel spawned and registered.
    sealed class Sanctuary : IDisposable
    {
        public readonly Loaded Host = new();
        public readonly Entity Angel;
        /// <summary>
        /// Drives the host's frames in real time; Frame and every Until go through it.
        /// </summary>
        readonly RealClock clock;

        public Sanctuary()
        {
            // The clock must exist before the constructor waits, because Until advances frames
            // through it.
            clock = new(Host);
            // A registration not logged within 10 s fails the constructor and so the test.
            Assert.True(Until("ANJO_ONDA_REGISTRADO", 10));
            // Single also asserts that exactly one Angel was spawned.
            Angel = Units(M, AngelWave.BossPrefab).Single();
        }

        public EntityManager M => Host.Server.EntityManager;
        public Player Join(string name, float3 at, float health = 1000) => AngelTests.Join(Host.Server, name, at, health);
        /// <summary>
        /// Only the current value changes, so the phase gates see the given fraction of the Angel's
        /// maximum.
        /// </summary>
        public void Wound(float fraction) => SetHealth(M, Angel, fraction * M.GetComponentData<Health>(Angel).MaxHealth.Value);
        public void Frame() => clock.Frame();
        /// <summary>
        /// Returns false once the time runs out without done becoming true.
        /// </summary>
        public bool Until(Func<bool> done, double seconds) => clock.Until(done, seconds);
        /// <summary>
        /// Searches the whole host log, so a line logged earlier already satisfies it; A9 and A10
        /// count lines when a second occurrence matters.
        /// </summary>
        public bool Until(string line, double seconds) => Until(() => Host.Logged(line), seconds);
        /// <summary>
        /// The predicate is never true, so this always runs the full duration.
        /// </summary>
        public void Run(double seconds) => Until(() => false, seconds);
        public int Told(string name, string text) => AngelTests.Told(Host.Server, name, text);
        public void Dispose() => Host.Dispose();
    }

    /// <summary>
    /// The Angel's health-threshold transition component must read as already met with factor -1,
    /// and the Angel must not be immortal.
    /// </summary>
    [Fact]
    public void A1_AngelRegistersWithoutItsFallenForm()
    {
        using var fight = new Sanctuary();
        Assert.True(fight.Host.Logged($"ANJO_TRANSIÇÃO chefe={fight.Angel} invocação_anjocaído_desativada=True"));
        var transition = fight.M.GetComponentData<ProjectM.Gameplay.Scripting.Script_ApplyBuffUnderHealthThreshold_DataServer>(fight.Angel);
        Assert.True(transition.ThresholdMet);
        Assert.Equal(-1f, transition.HealthFactor);
        Assert.False(fight.M.GetComponentData<Immortal>(fight.Angel).IsImmortal);
    }

    /// <summary>
    /// One player joins inside and one below. Wounding to 99 % starts the fight, so the room closes
    /// counting only the player inside, and the Angel's aggro turns to that player.
    /// </summary>
    [Fact]
    public void A2_RoomLocksOutLatecomersAndTheAngelReengages()
    {
        using var fight = new Sanctuary();
        var ana = fight.Join("Ana", Inside);
        var bia = fight.Join("Bia", Below);
        fight.Wound(0.99f);
        // jogadores=1 shows that the player waiting below is not counted when the room closes.
        Assert.True(fight.Until("ANJO_SALA_FECHADA chefe=" + fight.Angel + " jogadores=1", 2));
        Assert.True(fight.Until($"ANJO_COMBATE_RETOMADO chefe={fight.Angel} alvo={ana.Character}", 2));
        Assert.Equal(ana.Character, fight.M.GetComponentData<AggroConsumer>(fight.Angel).AggroTarget.GetEntityOnServer());
        // The aggro buffer must hold the inside player as a player entry with weight at least 1.
        Assert.Contains(fight.M.GetBuffer<AggroBuffer>(fight.Angel).ToArray(), e => e.Entity == ana.Character && e.IsPlayer && e.Weight >= 1);

        // The outsider tries twice, yet the message count below must be 1, so the rejection is
        // sent only once.
        for (int entry = 0; entry < 2; entry++)
        {
            bia.Move(Inside + new float3(0, 0, 3));
            // The position must equal Below exactly, the spot the player stood on before each
            // attempt.
            Assert.True(fight.Until(() => bia.Position.Equals(Below), 1));
        }
        Assert.Equal(1, fight.Told("Bia", "O combate com o Anjo Divino já começou. Aguarde a próxima tentativa."));
        Assert.Equal(0, fight.Told("Ana", "O combate com o Anjo Divino"));
    }

    [Fact]
    public void A3_WipeResetsTheAngelOnceEveryParticipantHasDied()
    {
        using var fight = new Sanctuary();
        var m = fight.M;
        var ana = fight.Join("Ana", Inside);
        // Gives the Angel a buff instance whose entity the wipe must remove (checked at the end).
        Assert.True(new ServerGameManager(fight.Host.Server.World).TryInstantiateBuffEntityImmediate(fight.Angel, fight.Angel, new PrefabGUID(1420967901), out var inCombat, null, 1));
        // Moves the Angel off Spot so that the reset's return to Spot can be seen.
        m.SetComponentData(fight.Angel, new Translation { Value = Inside + new float3(5, 0, 0) });
        fight.Wound(0.99f);
        Assert.True(fight.Until("ANJO_COMBATE_RETOMADO", 2));
        // Ana falls outside the room: the dungeon's own room reset then waits out its 3 s grace, and the
        // Angel's reset is the one that acts.
        ana.Move(Below);
        // Lets the move out of the room take effect before the death.
        fight.Run(0.2);
        ana.Die();
        Assert.True(fight.Until($"ANJO_WIPE_REINICIO chefe={fight.Angel}", 2));
        var health = m.GetComponentData<Health>(fight.Angel);
        // The wipe restores full health, empties aggro and returns the Angel to Spot.
        Assert.Equal(health.MaxHealth.Value, health.Value);
        Assert.Equal(Entity.Null, m.GetComponentData<AggroConsumer>(fight.Angel).AggroTarget.GetEntityOnServer());
        Assert.Empty(m.GetBuffer<AggroBuffer>(fight.Angel).ToArray());
        Assert.Equal(Spot, At(m, fight.Angel));
        Assert.False(m.Exists(inCombat));
    }

    /// <summary>
    /// 90 % opens the judgment wave: a preparation line, a spawned sequence targeting the Angel, a
    /// first pass of 21 stripes, and then the stripe under the player hits.
    /// </summary>
    [Fact]
    public void A4_JudgmentSweepsTheRoomInStripesAndHitsWhoStandsInOne()
    {
        using var fight = new Sanctuary();
        var m = fight.M;
        var ana = fight.Join("Ana", Inside);
        fight.Wound(0.9f);
        Assert.True(fight.Until($"ANJO_ONDA_PREPARACAO chefe={fight.Angel} aviso=1s intervalo=7s", 2));
        // The using statement disposes the query after the single Assert that follows it.
        using (var query = m.CreateEntityQuery(ComponentType.ReadOnly<ProjectM.Sequencer.SpawnSequenceForEntity>()))
            Assert.Contains(query.ToEntityArray(Allocator.Temp).ToArray(), e => m.GetComponentData<ProjectM.Sequencer.SpawnSequenceForEntity>(e) is var s
                && s.SequenceGuid.GuidHash == 873426184 && s.Target.GetEntityOnServer() == fight.Angel);
        Assert.True(fight.Until($"ANJO_ONDA_AVISO chefe={fight.Angel} passagem=1/2 sentido=ida faixas=21", 2));
        // Waits until at least 36 marks exist, two full stripes of 18.
        Assert.True(fight.Until(() => Marks(m, StripeLife).Count >= 36, 2));
        // Groups marks by x times 3 rounded, so marks whose x agrees to within about a third of a
        // unit form one stripe, and each stripe must hold 18 marks.
        Assert.All(Marks(m, StripeLife).GroupBy(e => math.round(At(m, e).x * 3)), stripe => Assert.Equal(18, stripe.Count()));

        Assert.True(fight.Until("ANJO_ONDA_IMPACTO chefe=" + fight.Angel + " passagem=1/2 faixa=11/21 avisos_confirmados=True jogadores=1", 8));
        Assert.True(fight.Until(() => m.GetComponentData<Health>(ana.Character).Value < 1000, 1));
        // 1000 down to 350 is a 650 hit per stripe. The rules test subtracts 2 × 650 for the two
        // passes.
        Assert.Equal(350, m.GetComponentData<Health>(ana.Character).Value);
    }

    /// <summary>
    /// 75 % opens the seals. The player gets 100000 health to survive the waves before them, then
    /// stands on the one 9 s mark, so the round ends with 1/1 occupied and nobody hit.
    /// </summary>
    [Fact]
    public void A5_SealRoundIsContainedWhenThePlayerStandsOnTheSeal()
    {
        using var fight = new Sanctuary();
        var ana = fight.Join("Ana", Inside, 100000);
        fight.Wound(0.75f);
        // 26 s leaves room for the first wave, which the seals wait for.
        Assert.True(fight.Until($"ANJO_SELOS_INICIO rodada=1/3 jogadores=1 selos=1", 26));
        ana.Move(At(fight.M, Marks(fight.M, 9).Single()));
        Assert.True(fight.Until($"ANJO_SELOS_FIM chefe={fight.Angel} ocupados=1/1 jogadores=1 atingidos=0", 9));
        // One more frame passes before the chat counts are read, as in the other job tests.
        fight.Frame();
        Assert.Equal(1, fight.Told("Ana", "Selos da Luz 1/3! Fique dentro do selo ao fim de 8 segundos."));
        Assert.Equal(1, fight.Told("Ana", "Selos da Luz ativados. O ataque foi contido."));
    }

    /// <summary>
    /// 60 % opens the solo relay and pauses the Angel: all four move speeds are zero, the lock bits
    /// are set, a beam buff with a 40 s life and no modification flags is on it, and 6 to 11 marks
    /// of 40 s lie around.
    /// </summary>
    [Fact]
    public void A6_RelayPausesTheAngelAlongItsBeamAndAMissedTickWipesTheRoom()
    {
        using var fight = new Sanctuary();
        var m = fight.M;
        var ana = fight.Join("Ana", Inside, 100000);
        fight.Wound(0.6f);
        Assert.True(fight.Until($"ANJO_REVEZAMENTO_INICIO chefe={fight.Angel} solo=True", 26));
        Assert.True(fight.Host.Logged($"ANJO_ATAQUES_PAUSADOS chefe={fight.Angel}"));
        var speeds = m.GetComponentData<AiMoveSpeeds>(fight.Angel);
        Assert.Equal(0, speeds.Walk.Value + speeds.Run.Value + speeds.Circle.Value + speeds.Return.Value);
        Assert.Equal(Locks, m.GetComponentData<BuffableFlagState>(fight.Angel).Value._Value & Locks);
        var beam = BuffOn(m, fight.Angel, -875312828);
        Assert.Equal(40, m.GetComponentData<LifeTime>(beam).Duration);
        Assert.Equal(0, m.GetComponentData<BuffModificationFlagData>(beam).ModificationTypes);
        Assert.InRange(Marks(m, 40).Count, 6, 11);

        var relay = Relay(m, fight.Angel, 40);
        // Three units along ahead from the Angel lies on the beam, so the player receives tick 1.
        ana.Move(relay.Origin + relay.Ahead * 3);
        Assert.True(fight.Until($"ANJO_REVEZAMENTO_TICK chefe={fight.Angel} tick=1/15 trocas=0/4 receptor={ana.Character}", 5));
        // Six units along side is off the beam line, so the next tick finds no receiver and the
        // room is wiped.
        ana.Move(relay.Origin + relay.Side * 6);
        Assert.True(fight.Until("motivo=ninguém interceptou o raio", 3));
        Assert.True(fight.Until($"ANJO_WIPE_REINICIO chefe={fight.Angel}", 1));
        // After the wipe the Angel has full health, the beam buff is gone and walking speed is
        // back to 2.
        Assert.Equal(100000, m.GetComponentData<Health>(fight.Angel).Value);
        Assert.False(m.Exists(beam));
        Assert.Equal(2, m.GetComponentData<AiMoveSpeeds>(fight.Angel).Walk.Value);
        fight.Frame();
        Assert.Equal(1, fight.Told("Ana", "Revezamento da Luz! Comece nos círculos em linha."));
        Assert.Equal(1, fight.Told("Ana", "Revezamento falhou: ninguém interceptou o raio. Explosão em toda a sala!"));
    }

    /// <summary>
    /// With two players at 99 %, the sentence targets the first one. Its rune (the one 11 s mark)
    /// lies 3 units from that player. The channel applies a restraint with modification types 16
    /// and a 7 s life.
    /// </summary>
    [Fact]
    public void A7_SentenceWarnsTheTargetPinsItAndAnAllyOnTheRuneBreaksIt()
    {
        using var fight = new Sanctuary();
        var m = fight.M;
        var ana = fight.Join("Ana", Inside);
        var bia = fight.Join("Bia", Inside + new float3(-8, 0, 8));
        fight.Wound(0.99f);
        // 17 s covers the wait before the first sentence warning.
        Assert.True(fight.Until($"ANJO_SENTENCA_AVISO chefe={fight.Angel} alvo={ana.Character} solo=False", 17));
        var rune = At(m, Marks(m, 11).Single());
        Assert.InRange(math.distance(rune, Inside), 2.99f, 3.01f);
        Assert.True(fight.Until("ANJO_SENTENCA_CANALIZADA", 2.5));
        var restraint = BuffOn(m, ana.Character, -266552360);
        Assert.Equal(16, m.GetComponentData<BuffModificationFlagData>(restraint).ModificationTypes);
        Assert.Equal(7, m.GetComponentData<LifeTime>(restraint).Duration);
        ana.Move(Inside + new float3(2, 0, 0));
        // The 2-unit move is undone within a second, so the restraint pins the target in place.
        Assert.True(fight.Until(() => ana.Position.Equals(Inside), 1));

        // The other player stepping onto the rune breaks the sentence at once, removes the
        // restraint and leaves the target alive.
        bia.Move(rune);
        Assert.True(fight.Until($"ANJO_SENTENCA_ROMPIDA chefe={fight.Angel} solo=False", 1));
        Assert.False(m.Exists(restraint));
        Assert.False(m.GetComponentData<Health>(ana.Character).IsDead);
        fight.Frame();
        foreach (var name in new[] { "Ana", "Bia" })
        {
            Assert.Equal(1, fight.Told(name, "Sentença da Luz! Quando o raio prender o alvo, um aliado deve pisar na Runa de Ruptura."));
            Assert.Equal(1, fight.Told(name, "Sentença da Luz · 7 s"));
            Assert.Equal(1, fight.Told(name, "Sentença da Luz rompida. Jogador libertado."));
        }
    }

    /// <summary>
    /// 50 % starts the sword rain: 1 to 6 marks of 1.5 s, every pair at least 3.5 apart on the
    /// ground. Standing on one takes 1000 down to 920, which is 8 % of the 1000 maximum.
    /// </summary>
    [Fact]
    public void A8_SwordRainMarksSpreadSpotsAndCutsEightPercentFromWhoStandsOnOne()
    {
        using var fight = new Sanctuary();
        var m = fight.M;
        var ana = fight.Join("Ana", Inside);
        fight.Wound(0.5f);
        Assert.True(fight.Until($"ANJO_CHUVA_ESPADAS chefe={fight.Angel} espadas=", 2));
        var swords = Marks(m, 1.5f).Select(e => At(m, e)).ToList();
        Assert.InRange(swords.Count, 1, 6);
        // Each mark is compared with every mark. The Equals test lets a mark pass against itself.
        Assert.All(swords, a => Assert.All(swords, b => Assert.True(a.Equals(b) || math.distance(a.xz, b.xz) >= 3.5f)));
        ana.Move(swords[0]);
        Assert.True(fight.Until(() => m.GetComponentData<Health>(ana.Character).Value < 1000, 2.5));
        Assert.Equal(920, m.GetComponentData<Health>(ana.Character).Value);
    }

    /// <summary>
    /// 39 % starts the relay while the 40 % mark is already crossed. The final phase must wait
    /// until the relay finishes and attacks are restored.
    /// </summary>
    [Fact]
    public void A9_FinalPhaseStartsAQueuedMechanicOnceTheRelayIsDone()
    {
        using var fight = new Sanctuary();
        var m = fight.M;
        var ana = fight.Join("Ana", Inside, 100000);
        fight.Wound(0.39f);
        Assert.True(fight.Until("ANJO_REVEZAMENTO_INICIO", 26));
        var relay = Relay(m, fight.Angel, 40);
        var lane = relay.Origin + relay.Ahead * 3;
        ana.Move(lane);
        // After ticks 3 and 9 the player moves to the rune (tick % 6 == 3), and after ticks 6 and
        // 12 back to the lane, giving four swaps.
        for (int tick = 3; tick <= 12; tick += 3)
        {
            Assert.True(fight.Until($"tick={tick}/15", 12));
            ana.Move(tick % 6 == 3 ? relay.Rune : lane);
        }
        Assert.True(fight.Until("tick=15/15 trocas=4/4", 12));
        // Right after tick 15 the final phase must not have started yet.
        Assert.False(fight.Host.Logged("ANJO_FASE_FINAL"));
        Assert.True(fight.Until($"ANJO_ATAQUES_RESTAURADOS chefe={fight.Angel}", 1));
        Assert.True(fight.Until($"ANJO_FASE_FINAL chefe={fight.Angel} marco=40% mecanica=", 2));
        // Combat resumes twice, once when the fight opens and once after the relay.
        Assert.Equal(2, fight.Host.Log.Count(line => line.Contains("ANJO_COMBATE_RETOMADO")));
        fight.Frame();
        Assert.Equal(1, fight.Told("Ana", "Revezamento concluído. Trocas 4/4."));
    }

    /// <summary>
    /// A solo sentence is charged by stepping on its rune for 0.2 s. While the channel runs, the
    /// Angel is pinned at Spot and cannot cast. Once the sentence breaks, its speeds, lock bits and
    /// casting come back.
    /// </summary>
    [Fact]
    public void A10_PausedAngelStandsStillAndCannotCastUntilTheChannelEnds()
    {
        using var fight = new Sanctuary();
        var m = fight.M;
        var ana = fight.Join("Ana", Inside);
        fight.Wound(0.99f);
        Assert.True(fight.Until("ANJO_SENTENCA_AVISO", 17));
        ana.Move(At(m, Marks(m, 11).Single()));
        fight.Run(0.2);
        ana.Move(Inside);
        Assert.True(fight.Until("ANJO_SENTENCA_CANALIZADA chefe=" + fight.Angel + " alvo=" + ana.Character + " runa_carregada=True", 2.5));
        // The pause line must name Spot as the centre the Angel is held at.
        Assert.True(fight.Host.Logged($"ANJO_ATAQUES_PAUSADOS chefe={fight.Angel} centro={Spot}"));
        var speeds = m.GetComponentData<AiMoveSpeeds>(fight.Angel);
        Assert.Equal(0, speeds.Walk.Value + speeds.Run.Value + speeds.Circle.Value + speeds.Return.Value);
        Assert.Equal(Locks, m.GetComponentData<BuffableFlagState>(fight.Angel).Value._Value & Locks);

        m.SetComponentData(fight.Angel, new Translation { Value = Spot + new float3(3, 0, 0) });
        // Moved 3 units away, the paused Angel must be back on Spot within a second.
        Assert.True(fight.Until(() => At(m, fight.Angel).Equals(Spot), 1));
        var bar = m.GetComponentData<AbilityBar_Shared>(fight.Angel);
        bar.ForceCastGroup = GameData.Guid("AB_Angel_HolySpear_Group");
        m.SetComponentData(fight.Angel, bar);
        // A forced cast of a named ability group must not start while the Angel is paused.
        fight.Frame();
        Assert.False(m.GetComponentData<AbilityBar_Shared>(fight.Angel).SyncedIsCasting);

        Assert.True(fight.Until($"ANJO_SENTENCA_ROMPIDA chefe={fight.Angel} solo=True", 6));
        Assert.True(fight.Host.Logged($"ANJO_ATAQUES_RESTAURADOS chefe={fight.Angel}"));
        Assert.Equal(4, m.GetComponentData<AiMoveSpeeds>(fight.Angel).Run.Value);
        Assert.Equal(0, m.GetComponentData<BuffableFlagState>(fight.Angel).Value._Value & Locks);
        // Waits for the second resume line before forcing the same cast, which must now start.
        Assert.True(fight.Until(() => fight.Host.Log.Count(line => line.Contains("ANJO_COMBATE_RETOMADO")) == 2, 1));
        bar = m.GetComponentData<AbilityBar_Shared>(fight.Angel);
        bar.ForceCastGroup = GameData.Guid("AB_Angel_HolySpear_Group");
        m.SetComponentData(fight.Angel, bar);
        fight.Frame();
        Assert.True(m.GetComponentData<AbilityBar_Shared>(fight.Angel).SyncedIsCasting);
    }

    /// <summary>
    /// Killing the Angel during the wave's warnings removes every stripe mark within a second. No
    /// further wave lines follow, and the player takes no damage.
    /// </summary>
    [Fact]
    public void A11_AngelDeathClearsItsWarningsAndEndsTheWave()
    {
        using var fight = new Sanctuary();
        var m = fight.M;
        var ana = fight.Join("Ana", Inside);
        fight.Wound(0.9f);
        Assert.True(fight.Until("ANJO_ONDA_AVISO", 2));
        Assert.True(fight.Until(() => Marks(m, StripeLife).Count > 0, 1));
        StatChangeUtility.KillEntity(m, fight.Angel, ana.Character, fight.Host.Server.World.Time.ElapsedTime, StatChangeReason.Default, true);
        Assert.True(fight.Until(() => Marks(m, StripeLife).Count == 0, 1));
        int lines = fight.Host.Log.Count(line => line.Contains("ANJO_ONDA"));
        fight.Run(1.5);
        // 1.5 s later the wave has logged nothing new.
        Assert.Equal(lines, fight.Host.Log.Count(line => line.Contains("ANJO_ONDA")));
        Assert.Equal(1000, m.GetComponentData<Health>(ana.Character).Value);
    }

    // Rule tests: the game's server world with Uriel's floor index and an Angel spawned in the santuario;
    // its wave is driven as the sweep drives it, at chosen times 50 ms apart, each after a frame of the game.
    sealed class Bench : IDisposable
    {
        /// <summary>
        /// Plug-in folder for the Chainloader; Dispose deletes it with its contents.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("angel-").FullName;
        readonly Chainloader loader;
        public readonly Server Server = new();
        public readonly ManualLogSource Log = new("AnjoRegras");
        public readonly Entity Angel;
        public readonly AngelWave Wave;
        /// <summary>
        /// Wave time in seconds, moved only by Step. Tests measure intervals as differences of Now.
        /// </summary>
        public double Now = 100;

        public Bench()
        {
            loader = new Chainloader(folder);
            loader.Load(typeof(Uriel.Plugin).Assembly);
            // Heart of territory 86, the plot whose santuario the Angel lives in.
            var heart = Uriel.Core.ObjectSpawn.GetHeartForTerritory(86);
            // CastleFloorIndex and its nested Floor type are reached by reflection because Floor
            // is not public.
            var index = typeof(Uriel.Plugin).Assembly.GetType("Uriel.Services.CastleFloorIndex");
            var floorAt = index.GetMethod("TryFloorAt");
            var floorRoom = index.GetNestedType("Floor", BindingFlags.NonPublic).GetProperty("Room");
            // The third slot is TryFloorAt's out argument. Invoke fills it, and args[2] is read
            // after the call.
            object[] args = { heart, Spot, null };
            // The return value is ignored; the floor at Spot has to be found for the Room read
            // below to give the room entity.
            floorAt.Invoke(null, args);
            Angel = UnitSpawnService.Spawn(new() { Guid = AngelWave.BossPrefab, Heart = heart, Spot = Spot }, out _);
            // The wave gets the room entity at Spot, plus the reflected method and property
            // themselves.
            Wave = new AngelWave(Log, heart, (Entity)floorRoom.GetValue(args[2]), floorAt, floorRoom);
        }

        public EntityManager M => Server.EntityManager;
        public Player Join(string name, float health = 100000) => AngelTests.Join(Server, name, Inside, health);
        public void Wound(float fraction) => SetHealth(M, Angel, fraction * M.GetComponentData<Health>(Angel).MaxHealth.Value);
        public int Count(string text) => Log.Lines.Count(line => line.Contains(text));
        public bool Logged(string text) => Count(text) > 0;
        public int Told(string name, string text) => AngelTests.Told(Server, name, text);

        /// <summary>
        /// Order matters: time moves 50 ms, the server runs a frame, the sentence restraint's
        /// expiry is checked, and only then does the wave update at the new time.
        /// </summary>
        public void Step()
        {
            Now += 0.05;
            Server.Frame();
            Wave.ExpireSentenceRestraint(M, Now);
            Wave.Update(Server.World, Angel, Now);
        }

        public bool Until(Func<bool> done, double seconds)
        {
            // done is checked before the deadline, so a condition met on the final step still
            // counts. For example, 0.15 s allows about three steps.
            for (double end = Now + seconds; !done(); Step())
                if (Now >= end) return false;
            return true;
        }

        public bool Until(string line, double seconds) => Until(() => Logged(line), seconds);

        // The solo relay run by the rules: the lane on turns 1-3, 7-9, 13-15 and the rune on 4-6, 10-12.
        public bool Relay(Player player, string until, bool rune = true)
        {
            var relay = AngelTests.Relay(M, Angel, 40);
            int before = Count("ANJO_REVEZAMENTO_TICK"), seen = Count(until);
            return Until(() =>
            {
                // Tick count since the start divided by 3: 0–2 gives the lane, 3–5 the rune, 6–8
                // the lane, and so on. With rune false the player stays in the lane throughout.
                player.Move(rune && (Count("ANJO_REVEZAMENTO_TICK") - before) / 3 % 2 == 1 ? relay.Rune : relay.Origin + relay.Ahead * 3);
                return Count(until) > seen;
            }, 40);
        }

        public void Dispose()
        {
            // The plug-in is unloaded before the server it runs on is disposed.
            loader.UnloadAll();
            Server.Dispose();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// 95.01 % only closes the room; exactly 95 % opens the wave on the next step. The seals then
    /// wait for the wave's end, 65 % ends the seal series without a wipe, and exactly 55 % starts
    /// the sword rain.
    /// </summary>
    [Fact]
    public void Rules_HealthGatesOpenThePhasesInOrder()
    {
        using var bench = new Bench();
        var ana = bench.Join("Ana");
        bench.Wound(0.9501f);
        // Runs 1.5 s with no condition; the result is ignored.
        bench.Until(() => false, 1.5);
        Assert.True(bench.Logged("ANJO_SALA_FECHADA"));
        Assert.False(bench.Logged("ANJO_ONDA_PREPARACAO"));
        bench.Wound(0.95f);
        bench.Step();
        Assert.True(bench.Logged("ANJO_ONDA_PREPARACAO"));

        // Seals wait for the end of the first wave: the second pass's last stripe hits 20 x 0.353 + 2.353 s after it begins.
        bench.Wound(0.75f);
        Assert.True(bench.Until("passagem=2/2", 15));
        double second = bench.Now;
        Assert.True(bench.Until("ANJO_SELOS_INICIO rodada=1/3 jogadores=1 selos=1", 15));
        // About 9.41 s (20 × 0.3529 + 2.3529) must pass between the second pass and the first seal
        // round.
        Assert.True(bench.Now - second > 20 * 0.3529 + 2.3529);
        var seal = Marks(bench.M, 9).Single();

        // 65 % ends the series mid-round without a wipe, and opens the relay.
        bench.Step();
        bench.Wound(0.65f);
        bench.Step();
        Assert.True(bench.Logged("ANJO_SELOS_ENCERRADOS"));
        Assert.False(bench.M.Exists(seal));
        Assert.True(bench.Until("ANJO_REVEZAMENTO_INICIO", 1.5));
        Assert.False(bench.Logged("ANJO_SELOS_FIM"));
        // Only the two 650 wave hits landed, so the ended seal round did no damage.
        Assert.Equal(100000 - 2 * 650, bench.M.GetComponentData<Health>(ana.Character).Value);

        bench.Wound(0.5501f);
        bench.Step();
        Assert.False(bench.Logged("ANJO_CHUVA_ESPADAS"));
        bench.Wound(0.55f);
        bench.Step();
        Assert.True(bench.Logged("ANJO_CHUVA_ESPADAS"));
    }

    /// <summary>
    /// Dropping from 41 % straight to 34 % crosses the 40 % mark while the relay runs. Nothing
    /// final starts until tick 15.
    /// </summary>
    [Fact]
    public void Rules_FinalThresholdsQueueEveryCrossingAndWaitForTheRelay()
    {
        using var bench = new Bench();
        var ana = bench.Join("Ana");
        bench.Wound(0.41f);
        Assert.True(bench.Until("ANJO_ONDA_PREPARACAO", 1));
        bench.Wound(0.34f);
        Assert.True(bench.Until("ANJO_REVEZAMENTO_INICIO", 25));
        Assert.True(bench.Relay(ana, "tick=15/15 trocas=4/4"));
        Assert.False(bench.Logged("ANJO_FASE_FINAL"));
        Assert.True(bench.Until("ANJO_FASE_FINAL", 1.5));
        var first = bench.Log.Lines.First(line => line.Contains("ANJO_FASE_FINAL"));
        Assert.Contains("marco=40%", first);
        // The first final-phase line must report marco=40% and end with fila=1.
        Assert.EndsWith("fila=1", first);
    }

    [Fact]
    public void Rules_FailedSealsWipeTheRoomAndTheNextAttemptStartsOver()
    {
        using var bench = new Bench();
        var m = bench.M;
        var ana = bench.Join("Ana");
        Assert.True(new ServerGameManager(bench.Server.World).TryInstantiateBuffEntityImmediate(bench.Angel, bench.Angel, new PrefabGUID(1420967901), out var inCombat, null, 1));
        bench.Wound(0.75f);
        Assert.True(bench.Until("ANJO_SELOS_INICIO", 26));
        // If the seal lies within 3 units of the player, the player moves 10 units along x so the
        // seal stays empty.
        if (math.distance(At(m, Marks(m, 9).Single()), Inside) < 3) ana.Move(Inside + new float3(10, 0, 0));
        m.SetComponentData(bench.Angel, new Translation { Value = Inside + new float3(5, 0, 0) });
        // 8.1 s is just over the 8 s seal duration.
        Assert.True(bench.Until($"ANJO_SELOS_FIM chefe={bench.Angel} ocupados=0/1 jogadores=1 atingidos=1", 8.1));
        // Exactly one mark with a 0.25 s life is placed when the seals fail.
        Assert.Single(Marks(m, 0.25f));
        bench.Step();
        // Two wave hits of 650 plus 10000 from the failed seals.
        Assert.Equal(100000 - 2 * 650 - 10000, m.GetComponentData<Health>(ana.Character).Value);
        Assert.True(bench.Until($"ANJO_WIPE_REINICIO chefe={bench.Angel}", 0.15));
        Assert.True(m.GetComponentData<Health>(ana.Character).IsDead);
        Assert.Equal(1, bench.Told("Ana", "Selos da Luz falharam! A sala inteira foi atingida."));
        // The reset puts the Angel at 20000 health, clears aggro, returns it to Spot and removes
        // the buff.
        Assert.Equal(20000, m.GetComponentData<Health>(bench.Angel).Value);
        Assert.Equal(Entity.Null, m.GetComponentData<AggroConsumer>(bench.Angel).AggroTarget.GetEntityOnServer());
        Assert.Equal(Spot, At(m, bench.Angel));
        Assert.False(m.Exists(inCombat));

        // A fresh attempt: the newcomer closes the room alone and the first wave comes again before any seal.
        bench.Join("Bia");
        bench.Wound(0.75f);
        bench.Step();
        // The newcomer closes the room alone; the dead player is not counted.
        Assert.EndsWith("jogadores=1", bench.Log.Lines.Last(line => line.Contains("ANJO_SALA_FECHADA")));
        Assert.Equal(2, bench.Count("ANJO_ONDA_PREPARACAO"));
        // The new attempt runs the wave a second time, and no new seal round starts in that step.
        Assert.Equal(1, bench.Count("ANJO_SELOS_INICIO"));
    }

    /// <summary>
    /// In the duo relay the second player steps into the beam 2 units out, ahead of the first at 3,
    /// and becomes receiver at tick 3. Tick 4 fails for the missing swap.
    /// </summary>
    [Fact]
    public void Rules_RelayFailsOnAMissedSwapAndOnAnEmptyRune()
    {
        using var bench = new Bench();
        var ana = bench.Join("Ana");
        var bia = bench.Join("Bia");
        bench.Wound(0.6f);
        Assert.True(bench.Until($"ANJO_REVEZAMENTO_INICIO chefe={bench.Angel} solo=False", 25));
        // The duo relay's marks live 36 s instead of 40.
        var relay = Relay(bench.M, bench.Angel, 36);
        ana.Move(relay.Origin + relay.Ahead * 3);
        bia.Move(relay.Origin + relay.Side * 6);
        Assert.True(bench.Until("tick=2/15", 7));
        bia.Move(relay.Origin + relay.Ahead * 2);
        Assert.True(bench.Until($"tick=3/15 trocas=0/4 receptor={bia.Character}", 2.1));
        Assert.True(bench.Until("ANJO_REVEZAMENTO_FALHA chefe=" + bench.Angel + " tick=4/15 motivo=faltou a troca obrigatória", 2.1));
        Assert.True(bench.Until("ANJO_WIPE_REINICIO", 0.2));
        Assert.True(bench.M.GetComponentData<Health>(bia.Character).IsDead);

        var cris = bench.Join("Cris");
        bench.Wound(0.6f);
        // Counts start lines, since a wait on the text alone would match the first relay's line.
        Assert.True(bench.Until(() => bench.Count("ANJO_REVEZAMENTO_INICIO") == 2, 26));
        // Staying in the lane, the solo player leaves the rune empty when tick 4 needs it.
        Assert.True(bench.Relay(cris, "ANJO_REVEZAMENTO_FALHA", rune: false));
        Assert.Contains("tick=4/15 motivo=a runa fora da faixa ficou vazia", bench.Log.Lines.Last(line => line.Contains("FALHA")));
        Assert.Contains("esperado=runa", bench.Log.Lines.Last(line => line.Contains("ANJO_REVEZAMENTO_POSICAO")));
    }

    /// <summary>
    /// Standing on the rune once charges it, and the solo sentence breaks 5 s into the channel
    /// (after 4.9 s but within the next 0.15). The next warning comes 15 s after the first. Left
    /// uncharged, the channel executes about 7 s in and wipes the room.
    /// </summary>
    [Fact]
    public void Rules_SoloSentenceBreaksFiveSecondsInAfterTheRuneElseItKills()
    {
        using var bench = new Bench();
        var m = bench.M;
        var ana = bench.Join("Ana", 1000);
        bench.Wound(0.99f);
        Assert.True(bench.Until("ANJO_SENTENCA_AVISO", 16));
        double warned = bench.Now;
        ana.Move(At(m, Marks(m, 11).Single()));
        bench.Step();
        ana.Move(Inside);
        Assert.True(bench.Until("runa_carregada=True", 2.1));
        double channel = bench.Now;
        // Runs until 4.9 s past the channel start; the return value is ignored.
        bench.Until(() => bench.Now >= channel + 4.9, 5);
        Assert.False(bench.Logged("ANJO_SENTENCA_ROMPIDA"));
        Assert.True(bench.Until($"ANJO_SENTENCA_ROMPIDA chefe={bench.Angel} solo=True", 0.15));

        // The next sentence comes 15 s after the last warning; untouched, its rune lets the channel kill.
        Assert.True(bench.Until(() => bench.Count("ANJO_SENTENCA_AVISO") == 2, 10));
        Assert.InRange(bench.Now - warned, 15, 15.1);
        Assert.True(bench.Until("runa_carregada=False", 2.1));
        channel = bench.Now;
        Assert.True(bench.Until("ANJO_SENTENCA_EXECUCAO", 7.1));
        // Execution lands 6.99 to 7.06 s after the channel, the restraint's 7 s life within one
        // step.
        Assert.InRange(bench.Now - channel, 6.99, 7.06);
        Assert.True(m.GetComponentData<Health>(ana.Character).IsDead);
        Assert.True(bench.Logged("ANJO_WIPE_REINICIO"));
        // One more step before reading the timeout message.
        bench.Step();
        Assert.Equal(1, bench.Told("Ana", "Sentença da Luz: o tempo acabou."));
    }
}
