/*
 * Tests the wolf boss's dash mechanic. WolfHost builds a wolf at a fraction of its health, casts
 * and spawns its dash, and applies hits; the tests then check the log lines the plugin writes and
 * the sequence entities it spawns. A dash that lands unblocked on a wolf under half health starts
 * a dome. Its marker entity carries settings that DomeProtocol decodes from its LifeTime and
 * Rotation. The client uses those settings to draw the dome, and the server uses them to damage
 * connected players in range. The last test drives DashExplosion directly to show the cases where
 * the dome deals no damage.
 */
using BepInEx.Logging;
using GameHost;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace WolfDashMechanic.Tests;

public class WolfTests
{
    /// <summary>
    /// Returns the one SpawnSequenceForEntity entity with the given sequence hash, or Entity.Null
    /// when there is none. SingleOrDefault throws if two entities share the hash.
    /// </summary>
    static Entity Sequence(EntityManager manager, int guid)
    {
        using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<SpawnSequenceForEntity>());
        return query.ToEntityArray(Allocator.Temp).ToArray()
            .SingleOrDefault(e => manager.GetComponentData<SpawnSequenceForEntity>(e).SequenceGuid.GuidHash == guid);
    }

    [Fact]
    public void W1_DashCastPlaysTheHowlAndLogsCastAndInterruption()
    {
        using var host = new Loaded();
        // 0.4f sets the wolf to 40% health, which the howl log reports as 40000/100000.
        var wolf = WolfHost.Wolf(host, 0.4f);
        var manager = host.Server.EntityManager;
        WolfHost.CastDash(host, wolf);
        Assert.True(host.Logged($"WOLF_BOSS_HOWL wolf={wolf} Single 1/1 vida=40000/100000"));
        Assert.Contains(host.Log, line => line.Contains($"CAST wolf={wolf} Single 1/1 cast=-1890193977 grupo=920051497 ")
            && line.Contains("escopo=SEM_ALVO_OBSERVADO fase_domo=True"));
        // The howl sequence must target the wolf and be spawned at the wolf's own Translation.
        var howl = Sequence(manager, -512646553);
        Assert.Equal(wolf, manager.GetComponentData<SpawnSequenceForEntity>(howl).Target.GetEntityOnServer());
        Assert.Equal(manager.GetComponentData<Translation>(wolf).Value, manager.GetComponentData<Translation>(howl).Value);

        // Interrupting the cast through the server game manager must produce the interruption line
        // after one frame.
        host.Server.World.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager().InterruptCast(wolf);
        host.Frame();
        Assert.True(host.Logged($"CAST_INTERROMPIDO wolf={wolf} Single 1/1"));
    }

    [Fact]
    public void W2_DashTrackingLogsSpawnHitCollisionBlockAndConsume()
    {
        using var host = new Loaded();
        var wolf = WolfHost.Wolf(host, 0.4f);
        var manager = host.Server.EntityManager;
        var ana = host.Server.Join("Ana", at: new float3(-2025, 5, -1685)).Character;
        var dash = WolfHost.SpawnDash(host, wolf, WolfHost.CastDash(host, wolf));
        host.Frame();
        Assert.True(host.Logged($"DASH_SPAWN dash={dash} wolf={wolf} prefab=81963686 Single 1/1 vinculo=criador"));

        // The game's hit detection: the dash touches Ana, her Blood Rite consumes it, and the hit lands.
        manager.GetBuffer<HitTrigger>(dash).Add(new HitTrigger { Target = ana, CastIndex = 1 });
        // A hand-built defence buff on the player: its consumed-spells buffer names the dash,
        // which ties the block to this particular dash.
        var rite = manager.CreateEntity();
        manager.AddComponentData(rite, new PrefabGUID(154981615));
        manager.AddComponentData(rite, new Buff { Target = ana });
        manager.AddBuffer<CreateGameplayEventsOnHitConsume_SpellsConsumed>(rite).Add(new() { SpellSource = dash });
        // This consumed-hit event, with Destroyed true, is what the CONSUMO_NATIVO line reports.
        manager.AddComponentData(manager.CreateEntity(), new EntityHitConsumedEvent { Entity = dash, EntityOwner = wolf, Source = ana, Destroyed = true });
        WolfHost.Hit(manager, ana, 50, dash);
        host.Frame();
        foreach (var line in new[] {
            $"COLISAO_OBSERVADA dash={dash} jogador={ana} ignore=False castIndex=1",
            $"BLOQUEIO_CONFIRMADO dash={dash} jogador={ana} defesa=Blood Rite fonte=buffer_nativo Single 1/1",
            $"CONSUMO_NATIVO dash={dash} wolf={wolf} jogador={ana} destroyed=True Single 1/1",
            $"BLOQUEIO_CORRELACIONADO dash={dash} jogador={ana} defesa=Blood Rite",
            $"DASH_DANO_CONFIRMADO dash={dash} jogador={ana} origem={dash}" })
            Assert.True(host.Logged(line), line);

        // The dash's lifetime ends it; blocked, it sets off no dome although the wolf is under half health.
        Assert.True(host.RunUntil(() => host.Logged($"EXPLOSAO_CANCELADA dash={dash} motivo=bloqueio")));
        // Each counter is 1 because exactly one collision, one consumer and one block were fed in.
        Assert.True(host.Logged($"DASH_FIM_OBSERVADO dash={dash} Single 1/1 bloqueios_confirmados=1 consumidores_evento=1 colisoes_observadas=1"));
        Assert.False(host.Logged("DOMO_INICIO"));
    }

    [Fact]
    public void W3_UnblockedDashUnderHalfHealthDomesConnectedPlayersInRange()
    {
        // Configures dome damage as 20% of a player's maximum health.
        using var host = new Loaded(false, "Domo/DanoPercentual=20");
        var wolf = WolfHost.Wolf(host, 0.4f);
        var server = host.Server;
        var manager = server.EntityManager;
        Entity At(string name, float x, float y, float z) => server.Join(name, at: new float3(x, y, z)).Character;
        var ana = At("Ana", -2025, 5, -1685);
        var bia = At("Bia", -2023, 5, -1685);
        var caio = At("Caio", -2025, 5, -1655);
        var eva = At("Eva", -2025, 8, -1685);
        var duda = server.Join("Duda", at: new float3(-2024, 5, -1684));
        // This player stands within range but is marked disconnected, so the dome must skip them.
        manager.SetComponentData(duda.User, manager.GetComponentData<User>(duda.User) with { IsConnected = false });
        float Life(Entity player) => manager.GetComponentData<Health>(player).Value;

        var dash = WolfHost.SpawnDash(host, wolf, WolfHost.CastDash(host, wolf));
        host.Frame();
        // The hit of 100 takes the centre player from 1000 to 900. The dome's 200 then brings them
        // to 700.
        WolfHost.Hit(manager, ana, 100, dash);
        Assert.True(host.RunUntil(() => host.Logged($"DOMO_INICIO dash={dash} centro=(-2025.00,5.00,-1685.00) raio=25 ")));
        var marker = Sequence(manager, DomeProtocol.ElectricDomeSequence);
        var sequence = manager.GetComponentData<SpawnSequenceForEntity>(marker);
        // The marker must be spawned at scale 0 and play on itself, at the dash's impact point.
        Assert.Equal((0f, true), (sequence.Scale, sequence.PlayOnSelf));
        Assert.Equal(new float3(-2025, 5, -1685), manager.GetComponentData<Translation>(marker).Value);
        Assert.True(DomeProtocol.TryDecode(manager.GetComponentData<LifeTime>(marker).Duration,
            manager.GetComponentData<Rotation>(marker).Value, out var settings));
        // The decoded settings must equal Normalize applied to the same 25, 1.5 and 0.6.
        Assert.Equal(DomeSettings.Normalize(25, 1.5f, 0.6f), settings);
        Assert.Equal(900, Life(ana));

        // Ana (the centre) and Bia (2 m) take 20% of their 1000; Caio (30 m), Eva (3 m up) and the disconnected Duda don't.
        Assert.True(host.RunUntil(() => host.Logged($"DOMO_FIM dash={dash}")));
        Assert.Contains(host.Log, line => line.Contains($"DOMO_IMPACTO dash={dash} raio=25 ") && line.EndsWith("dano_ativo=True jogadores_na_area=2"));
        // 20% of 1000 is 200. The player 3 m straight up is within 25 in distance yet takes
        // nothing, so the range check also limits height.
        Assert.Equal(new[] { 700f, 800, 1000, 1000, 1000 }, new[] { ana, bia, caio, eva, duda.Character }.Select(Life));
        // The marker entity is removed once the dome ends.
        Assert.False(manager.Exists(marker));
    }

    [Fact]
    public void W4_ClientDecodesTheMarkerAndDrawsTheDome()
    {
        using var host = new Loaded(client: true);
        var world = host.Client.World;
        var settings = DomeSettings.Normalize(25, 1.5f, 0.6f);
        var now = WolfHost.Clock(world);
        var marker = WolfHost.Marker(world, new float3(1, 2, 3), settings, now);
        // This marker is stamped 5 before the clock, which puts it outside the client's window, so
        // it is only logged and never drawn.
        var late = WolfHost.Marker(world, new float3(9, 2, 9), settings, now - 5);
        host.Frame();
        Assert.True(host.Logged($"DOMO_CLIENTE recebido={marker} raio=25 "));
        Assert.True(host.Logged($"DOMO_CLIENTE_MARCADOR_FORA_DA_JANELA recebido={late} "));
        var dome = Assert.Single(WolfHost.Domes);
        // The drawn dome sits 0.035 above the marker's height.
        Assert.Equal((1f, 2.035f, 3f), (dome.transform.position.x, dome.transform.position.y, dome.transform.position.z));
        var lines = WolfHost.Lines(dome);
        // The dome is drawn as four 65-point lines plus fourteen 21-point arcs.
        Assert.Equal(4, lines.Count(line => line.positionCount == 65));
        var arcs = lines.Where(line => line.positionCount == 21).ToList();
        Assert.Equal(14, arcs.Count);

        // It grows to the radius over the expansion with about one arc in four hidden, and goes once the hold is over.
        Assert.True(host.RunUntil(() => dome.transform.localScale.x > 5));
        // Hiding about one in four of the 14 arcs leaves 10 or 11 visible.
        Assert.InRange(arcs.Count(arc => arc.enabled), 10, 11);
        Assert.True(host.RunUntil(() => dome.transform.localScale.x == 25));
        Assert.True(host.RunUntil(() => !dome));
    }

    [Fact]
    public void DomeDealsNoDamageWhenItsWolfDiesOrResetsOrDamageIsOff()
    {
        using var server = new Server();
        var world = server.World;
        var manager = server.EntityManager;
        var log = new ManualLogSource("dome");
        var ana = server.Join("Ana").Character;
        Entity Wolf()
        {
            var unit = manager.CreateEntity();
            // Each wolf starts at 10 of 100 health, under half.
            manager.AddComponentData(unit, new Health { Value = 10, MaxHealth = new(100) });
            return unit;
        }
        var (dying, resetting, calm) = (Wolf(), Wolf(), Wolf());
        var settings = DomeSettings.Normalize(5, 0.1f, 0f);
        // Both explosions get the same range and settings; the last argument turns damage on or
        // off.
        var on = new DashExplosion(log, 25, settings, true);
        var off = new DashExplosion(log, 25, settings, false);
        // All three triggers succeed. Damage is withheld later, at impact, not at trigger time.
        Assert.True(on.Trigger(world, dying, float3.zero, Entity.Null));
        Assert.True(on.Trigger(world, resetting, float3.zero, Entity.Null));
        Assert.True(off.Trigger(world, calm, float3.zero, Entity.Null));

        // One wolf dies and another's attempt is reset; the third wolf's explosion has damage off.
        manager.SetComponentData(dying, new Health { IsDead = true, MaxHealth = new(100) });
        on.ResetAttempt(world, resetting);
        server.Frame(0.5f);
        server.Frame(0.5f);
        on.Update(world);
        off.Update(world);
        server.Frame();
        Assert.False(on.HasActive || off.HasActive);
        Assert.Equal(Entity.Null, Sequence(manager, DomeProtocol.ElectricDomeSequence));
        // Exactly one impact line is logged, with damage off and no players hit.
        Assert.EndsWith("dano_ativo=False jogadores_na_area=0", Assert.Single(log.Lines, line => line.Contains("DOMO_IMPACTO")));
        // The player's health stays at its full 1000.
        Assert.Equal(1000, manager.GetComponentData<Health>(ana).Value);
    }
}
