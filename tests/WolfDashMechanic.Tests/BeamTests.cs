/*
 * Drives the loaded program in real time to check two warn-then-strike mechanics: a paladin that
 * lays a lane of warning marks toward a joined player and then channels a beam, and a boss that
 * marks up to three targets before immortal units appear on exactly those spots. Both tests find
 * entities by querying component data through the two helpers. They then wait on log lines with a
 * real clock, so each assertion relies on the program having already reached the logged step.
 */
using ProjectM;
using ProjectM.Sequencer;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace WolfDashMechanic.Tests;

// The paladin lane beam (plot 86, quartel room at y 4) and Meredith's eyes (plot 11, torre room at y 25),
// through the loaded program in real time.
public class BeamTests
{
    /// <summary>
    /// Sequence guid hash both tests use to pick warning-marker entities out of all
    /// SpawnSequenceForEntity entities. The Scale and PlayOnSelf filters then separate the paladin
    /// lane marks (scale 0.65) from the boss's target marks (scale 1).
    /// </summary>
    const int Warning = -883663849;

    /// <summary>
    /// Returns every entity carrying T whose component value satisfies match. The query is disposed
    /// on return, and the temporary entity array is only enumerated, never kept.
    /// </summary>
    static List<Entity> With<T>(EntityManager m, Func<T, bool> match)
    {
        using var query = m.CreateEntityQuery(ComponentType.ReadOnly<T>());
        return query.ToEntityArray(Allocator.Temp).Where(e => match(m.GetComponentData<T>(e))).ToList();
    }

    /// <summary>
    /// Matches on prefab hash alone, so every instance of that prefab in the world is returned and
    /// callers must narrow the result themselves, for example with Single.
    /// </summary>
    static List<Entity> Units(EntityManager m, int prefab) => With<PrefabGUID>(m, guid => guid.GuidHash == prefab);

    [Fact]
    public void P1_PaladinMarksItsLaneThenChannelsTheBeamOncePerGroup()
    {
        using var host = new Loaded();
        var clock = new RealClock(host);
        var m = host.Server.EntityManager;
        // Both registration lines of the group must appear within 10 s before Ana joins, so the
        // lane is already set up when she arrives.
        Assert.True(clock.Until(() => host.Log.Count(l => l.Contains("PALADINO_RAIO_REGISTRADO grupo=ev86:cruzados_sagrados")) == 2, 10));
        var ana = host.Server.Join("Ana", at: new float3(-1477.5f, 4, -697.5f));
        Assert.True(clock.Until(() => host.Logged("PALADINO_RAIO_AVISO grupo=ev86:cruzados_sagrados"), 1));
        // Of the beam-prefab units, the caster is the one whose run speed is 0 while it channels.
        // Single fails the test if none, or more than one, is held still.
        var caster = Units(m, PaladinBeam.Prefab).Single(e => m.GetComponentData<AiMoveSpeeds>(e).Run.Value == 0);
        var origin = m.GetComponentData<Translation>(caster).Value;
        // Sorted distances from the caster to each lane mark. The seven expected values are cells
        // 2.5 long: 0.5 × 2.5 = 1.25 up to 6.5 × 2.5 = 16.25.
        var marks = With<SpawnSequenceForEntity>(m, s => s.SequenceGuid.GuidHash == Warning && s.Scale == 0.65f)
            .Select(e => math.distance(m.GetComponentData<Translation>(e).Value, origin)).OrderBy(d => d).ToList();
        Assert.Equal(new[] { 1.25f, 3.75f, 6.25f, 8.75f, 11.25f, 13.75f, 16.25f }, marks.Select(d => MathF.Round(d, 2)));
        // Rotates the local forward axis (0,0,1) by the caster's rotation. A dot product above
        // 0.999 with the direction to Ana means the caster faces her to within about 2.6 degrees.
        var facing = math.rotate(m.GetComponentData<Rotation>(caster).Value, new float3(0, 0, 1));
        Assert.True(math.dot(facing, math.normalizesafe(ana.Position - origin)) > 0.999f);

        Assert.True(clock.Until(() => host.Logged($"PALADINO_RAIO_DISPARO npc={caster}"), 2));
        // The beam is the caster's buff with this prefab hash, and Single fails if that buff is
        // missing or doubled.
        var beam = m.GetBuffer<BuffBuffer>(caster).ToArray().Single(b => b.PrefabGuid.GuidHash == -875312828).Entity;
        // Masking with the same value requires both flag bits to be set while ignoring any other
        // bits.
        Assert.Equal(0x40000010, m.GetComponentData<BuffModificationFlagData>(beam).ModificationTypes & 0x40000010);
        Assert.Equal(origin, m.GetComponentData<Translation>(beam).Value);
        // Run speed going back to 4 within 4.5 s ends the channel, and by then the beam buff
        // entity must be gone.
        Assert.True(clock.Until(() => m.GetComponentData<AiMoveSpeeds>(caster).Run.Value == 4, 4.5));
        Assert.False(m.Exists(beam));
        // Idles half a second more so that a second warning from the same group would reach the
        // log; exactly one warning line is allowed.
        clock.Until(() => false, 0.5);
        Assert.Single(host.Log, l => l.Contains("PALADINO_RAIO_AVISO"));
    }

    [Fact]
    public void M1_MeredithMarksHerTargetThenRaisesImmortalEyesThere()
    {
        using var host = new Loaded();
        var clock = new RealClock(host);
        var m = host.Server.EntityManager;
        Assert.True(clock.Until(() => host.Logged("CHEFE_DUNGEON_REGISTRADO grupo=ev11:meredith"), 10));
        var meredith = Units(m, MeredithBeam.BossPrefab).Single();
        var ana = host.Server.Join("Ana", at: new float3(-2020, 25, -1680));
        var health = m.GetComponentData<Health>(meredith);
        // Dropping the boss to 70% of max health and pointing its aggro at Ana together must
        // trigger the warning within a second.
        health.Value = health.MaxHealth.Value * 0.7f;
        m.SetComponentData(meredith, health);
        var aggro = m.GetComponentData<AggroConsumer>(meredith);
        aggro.AggroTarget = new NetworkedEntity(true, ana.Character);
        m.SetComponentData(meredith, aggro);

        Assert.True(clock.Until(() => host.Logged($"MEREDITH_RAIO_AVISO chefe={meredith}"), 1));
        // Target marks are warning sequences played on self at scale 1. There must be one to three
        // of them, and one must sit exactly on Ana.
        var spots = With<SpawnSequenceForEntity>(m, s => s.SequenceGuid.GuidHash == Warning && s.PlayOnSelf && s.Scale == 1)
            .Select(e => m.GetComponentData<Translation>(e).Value).ToList();
        Assert.InRange(spots.Count, 1, 3);
        Assert.Contains(ana.Position, spots);
        // Each mark must yield exactly one impact log line within 2.5 s.
        Assert.True(clock.Until(() => host.Log.Count(l => l.Contains("MEREDITH_RAIO_IMPACTO")) == spots.Count, 2.5));
        var eyes = Units(m, -1254618756);
        // Sorting both position lists by x pairs each eye with a mark, so there are as many eyes
        // as marks and every eye stands exactly on one.
        Assert.Equal(spots.OrderBy(p => p.x), eyes.Select(e => m.GetComponentData<Translation>(e).Value).OrderBy(p => p.x));
        Assert.All(eyes, eye =>
        {
            Assert.True(m.GetComponentData<Immortal>(eye).IsImmortal);
            Assert.False(m.GetComponentData<Aggroable>(eye).Value._Value);
            Assert.Equal(8, m.GetComponentData<LifeTime>(eye).Duration);
        });
    }
}
