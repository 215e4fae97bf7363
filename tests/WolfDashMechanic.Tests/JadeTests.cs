/*
 * Drives the Jade boss encounter end to end. Fight boots the full server and waits for the
 * encounter's registration log. Hits and wounds then set Jade's health to open each mechanic, and
 * the assertions read components, log lines and chat. Own builds a bare JadeEncounter and boss and
 * calls Update with chosen clock values, so phase timing is checked without running frames.
 * Drawing starts a client that listens to a separate server world, where TristanSignal publishes
 * marker entities, and the tests inspect the LineRenderer objects the client makes. All marker
 * kinds share one prefab hash and are told apart by their LifeTime duration.
 */
using System.Reflection;
using BepInEx.Logging;
using GameHost;
using ProjectM;
using ProjectM.Hybrid;
using ProjectM.Network;
using ProjectM.Sequencer;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace WolfDashMechanic.Tests;

// Jade (ev107:jade): the encounter as Uriel spawns her and the patched frames drive her, and the client's drawing of the
// boss-fight markers (JadePresentation).
public class JadeTests
{
    /// <summary>
    /// Mine is the encounter's own mine prefab. Marker is the prefab hash every signal marker here
    /// carries, so J8 can remove every drawing by destroying the entities that hold it.
    /// </summary>
    const int Mine = JadeEncounter.NativeMinePrefab, Marker = 651179295;
    /// <summary>
    /// Home is where the encounter places Jade on the ground, AnaAt is the player's join point
    /// inside the arena, and Up lifts a point by a height.
    /// </summary>
    static readonly float3 Home = JadeEncounter.GroundPosition, AnaAt = new(-1160, 10, -472), Up = new(0, 1, 0);

    /// <summary>
    /// Returns every entity holding T. A nonzero guid keeps only entities whose PrefabGUID hash
    /// matches, so entities without a PrefabGUID drop out; 0 keeps them all. The query is disposed
    /// by using, after its array has been copied to a managed array.
    /// </summary>
    static Entity[] All<T>(EntityManager m, int guid = 0)
    {
        using var query = m.CreateEntityQuery(ComponentType.ReadOnly<T>());
        return query.ToEntityArray(Allocator.Temp).ToArray()
            .Where(e => guid == 0 || m.TryGetComponentData(e, out PrefabGUID id) && id.GuidHash == guid).ToArray();
    }

    static float Lasts(EntityManager m, Entity e) => m.GetComponentData<LifeTime>(e).Duration;
    /// <summary>
    /// Because markers share one prefab, a kind is picked by a LifeTime window: the first snipe's
    /// aim lasts 4.69 to 4.83 seconds, and the mine shot's aim lasts 7.5 to 7.72.
    /// </summary>
    static Entity[] Markers(EntityManager m, float from, float to) => All<PrefabGUID>(m, Marker).Where(e => Lasts(m, e) >= from && Lasts(m, e) <= to).ToArray();
    static float3 At(EntityManager m, Entity e) => m.GetComponentData<Translation>(e).Value;
    static float Health(EntityManager m, Entity e) => m.GetComponentData<Health>(e).Value;

    /// <summary>
    /// Compares by Euclidean distance with a default tolerance of 0.02 units, and prints both
    /// points when the check fails.
    /// </summary>
    static void Near(float3 expected, float3 actual, float within = 0.02f) =>
        Assert.True(math.distance(expected, actual) < within, $"expected {expected}, got {actual}");
    static void Near(float3 expected, Vector3 actual) => Near(expected, new float3(actual.x, actual.y, actual.z));

    // The boss's health as the fight has left it.
    static void Wound(EntityManager m, Entity boss, float fraction)
    {
        // Sets the current value to a fraction of MaxHealth without raising any event. With the
        // boss's 20000 maximum, 0.45 leaves 9000, which is under half and opens crossfire.
        var health = m.GetComponentData<Health>(boss);
        health.Value = fraction * health.MaxHealth.Value;
        m.SetComponentData(boss, health);
    }

    // A hit as the game raises it: a health StatChangeEvent that StatChangeSystem applies (after the plug-in's prefixes).
    static void Hurt(EntityManager m, Entity target, Entity source, float amount) => m.AddComponentData(m.CreateEntity(),
        new StatChangeEvent { StatType = StatType.Health, Entity = target, Source = source, Change = -amount });

    // The server with the dungeons started by Uriel: Jade spawned and registered, and Ana in her arena.
    static (Loaded Host, EntityManager M, Entity Jade, Player Ana) Fight()
    {
        var host = new Loaded();
        // Waits up to 10 seconds for the registration log so every later read sees Jade spawned.
        // Single fails unless exactly one boss exists.
        Assert.True(host.RunUntil(() => host.Logged("JADE_REGISTRADA"), 10));
        var m = host.Server.EntityManager;
        return (host, m, All<Health>(m, JadeEncounter.BossPrefab).Single(), host.Server.Join("Ana", 0, AnaAt));
    }

    [Fact]
    public void J1_JadeIsPlacedAtTheArenaCentreAndNotLeashedOffHerPerch()
    {
        // Uriel's layout puts Jade's marker in a corner of her arena.
        string layout = Uriel.Core.LayoutPath, folder = Directory.CreateTempSubdirectory("jade-").FullName, moved = Path.Combine(folder, "layout.json");
        // A copy of the layout gets a corner point in place of the marker's coordinates, so a pass
        // shows that Jade's placement comes from Home and not from the marker.
        File.WriteAllText(moved, File.ReadAllText(layout).Replace("[-1159.1383, 10.000004, -467.43246]", "[-1170, 10, -475]"));
        // LayoutPath is static and shared, so it is put back in finally; otherwise later tests in
        // the process would load the altered layout.
        Uriel.Core.LayoutPath = moved;
        try
        {
            var (host, m, jade, ana) = Fight();
            using var _ = host;
            // Translation, SpawnTransform and the pre-combat position must all read Home, so each
            // place that keeps a return point agrees on it.
            Near(Home, At(m, jade));
            Near(Home, m.GetComponentData<SpawnTransform>(jade).Position);
            Near(Home, m.GetComponentData<AggroConsumer>(jade).PreCombatPosition);
            // Uriel's leash brings her back to the rewritten spawn point, not to the marker.
            m.SetComponentData(jade, new Translation { Value = new float3(-1160, 10, -440) });
            // Moved to z = -440, she must be back within 0.01 of Home inside 5 seconds.
            Assert.True(host.RunUntil(() => math.distance(At(m, jade), Home) < 0.01f, 5));
            Hurt(m, jade, ana.Character, 15000);
            Assert.True(host.RunUntil(() => host.Logged("JADE_MIRA tiro=1"), 5));
            // Counts the leash lines logged so far. After 1.2 more seconds on the perch the count
            // must not have grown, and y above 15 shows she is still up.
            int leashed = host.Log.Count(line => line.Contains("ev107:jade") && line.Contains("back home"));
            double until = host.Server.World.Time.ElapsedTime + 1.2;
            host.RunUntil(() => host.Server.World.Time.ElapsedTime > until, 5);
            Assert.Equal(leashed, host.Log.Count(line => line.Contains("ev107:jade") && line.Contains("back home")));
            Assert.True(At(m, jade).y > 15f);
        }
        finally
        {
            Uriel.Core.LayoutPath = layout;
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void J2_DecoySnipeHitsTheDecoyWhenTheTargetHidesThenFiresFromTheOppositePerch()
    {
        var (host, m, jade, ana) = Fight();
        using var _ = host;
        Hurt(m, jade, ana.Character, 15000);
        Assert.True(host.RunUntil(() => host.Logged("JADE_MIRA tiro=1"), 5));
        var perch = At(m, jade);
        // Assert.Equal with precision 1 compares after rounding to one decimal, so the perch
        // height must round to 15.0.
        Assert.Equal(15.02f, perch.y, 1);
        var speeds = m.GetComponentData<AiMoveSpeeds>(jade);
        // All four move speeds summing to zero means she is rooted on the perch for the round.
        Assert.Equal(0f, speeds.Run.Value + speeds.Walk.Value + speeds.Circle.Value + speeds.Return.Value);
        // Only the flag bit worth 16 is checked; the rest of the mask may hold anything.
        Assert.Equal(16L, m.GetComponentData<BuffableFlagState>(jade).Value._Value & 16L);
        // The decoy is found by its Immortal component and target-dummy prefab, there must be
        // exactly one, and it lasts 5 seconds.
        var decoy = All<Immortal>(m, GameData.Guid("TM_Castle_ObjectDecor_TargetDummy_Vampire01").GuidHash).Single();
        Assert.Equal(5f, Lasts(m, decoy));
        // The aim marker names the player as target and Jade as secondary target, and its
        // SyncToUserBuffer carries the player's user.
        var aim = Markers(m, 4.69f, 4.83f).Single();
        var sign = m.GetComponentData<SpawnSequenceForEntity>(aim);
        Assert.Equal(ana.Character, sign.Target.GetEntityOnServer());
        Assert.Equal(jade, sign.SecondaryTarget.GetEntityOnServer());
        Assert.Contains(m.GetBuffer<SyncToUserBuffer>(aim).ToArray(), s => s.UserEntity == ana.User);
        Assert.True(host.RunUntil(() => host.Server.Chat.Contains("System Ana: Mira Traída 1/2! Fique atrás do boneco marcado em 4 segundos."), 2));
        // Ana hides straight behind the decoy as seen from Jade.
        var decoyAt = At(m, decoy);
        // Direction from perch to decoy on the ground plane, scaled to 2.2 units. Standing that
        // far beyond the decoy keeps it between her and Jade: with a decoy 10 units along +x from
        // the perch, she stands at 12.2.
        var away = math.normalizesafe(decoyAt.xz - perch.xz) * 2.2f;
        ana.Move(decoyAt + new float3(away.x, 0, away.y));
        // The next round opening within 6 seconds means the first shot has resolved; its log must
        // report the decoy hit, and her health stays at 1000.
        Assert.True(host.RunUntil(() => host.Logged("JADE_MIRA tiro=2"), 6));
        Assert.True(host.Logged("JADE_DISPARO tiro=1 acertou_boneco=True"));
        Assert.Contains("System Ana: Jade atingiu o boneco!", host.Server.Chat);
        // Jade has moved to the opposite perch, about 16.8 units away along z.
        Assert.Equal(16.8f, math.abs(At(m, jade).z - perch.z), 1);
        Assert.Equal(1000f, Health(m, ana.Character));
    }

    [Fact]
    public void J3_CrossfireFiresParallelVolleysFromTheFirstPostAndABulletCostsEighteenPercent()
    {
        var (host, m, jade, ana) = Fight();
        using var _ = host;
        // 45% is under half, which starts crossfire instead of a snipe; its first volley is five
        // projectiles.
        Wound(m, jade, 0.45f);
        Assert.True(host.RunUntil(() => All<Projectile>(m).Length == 5, 5));
        // The whole log line is matched, so any change in the arena's measured width, depth, floor
        // count, halves or split line fails here.
        Assert.True(host.Logged("JADE_ARENA_FOGO largura=30.0 profundidade=25.0 pisos=30 metades=15/15 eixo=X corte=-1160.00"));
        Near(new float3(-1157.7288f, 10.103244f, -461.9054f), At(m, jade));
        Assert.Contains("System Ana: Fogo Cruzado 1/4! Desvie das linhas de tiro.", host.Server.Chat);
        var bullets = All<Projectile>(m);
        // The bullets hold neither a HitColliderCast nor a DealDamageOnGameplayEvent buffer, and
        // all fly at 75.14.
        Assert.All(bullets, b => Assert.False(m.HasBuffer<HitColliderCast>(b) || m.HasBuffer<DealDamageOnGameplayEvent>(b)));
        Assert.All(bullets, b => Assert.Equal(75.14f, m.GetComponentData<Projectile>(b).Speed));
        // Ana steps onto a lane ahead of the bullet: the encounter's own damage passes the boss's damage block.
        var shot = m.GetComponentData<Projectile>(bullets[2]);
        // A point 60% along the bullet's lane, flattened and set on the floor at y 10, ahead of
        // the bullet.
        ana.Move(new float3(0, 10, 0) + math.lerp(shot.StartPosition, shot.EndPosition, 0.6f) * new float3(1, 0, 1));
        Assert.True(host.RunUntil(() => Health(m, ana.Character) < 1000f, 2));
        // 18% of her 1000 health: 1000 - 180 = 820.
        Assert.Equal(820f, Health(m, ana.Character));
    }

    [Fact]
    public void J4_MinefieldShotInterceptedOnTheRedLineLeavesTheMinesArmed()
    {
        var (host, m, jade, ana) = Fight();
        using var _ = host;
        // 25% health opens the minefield.
        Wound(m, jade, 0.25f);
        Assert.True(host.RunUntil(() => host.Logged("JADE_MINAS total="), 5));
        var mines = All<LifeTime>(m, Mine);
        Assert.True(mines.Length > 4);
        // Every mine has LifeTime EndAction None, is owned by Jade and has no HitColliderCast
        // buffer.
        Assert.All(mines, e => Assert.Equal(LifeTimeEndAction.None, m.GetComponentData<LifeTime>(e).EndAction));
        Assert.All(mines, e => Assert.Equal(jade, m.GetComponentData<EntityOwner>(e).Owner));
        Assert.All(mines, e => Assert.False(m.HasBuffer<HitColliderCast>(e)));
        var aim = Markers(m, 7.5f, 7.72f).Single();
        Assert.Equal(jade, m.GetComponentData<SpawnSequenceForEntity>(aim).SecondaryTarget.GetEntityOnServer());
        Assert.Contains("System Ana: Campo Minado! Intercepte o tiro na linha vermelha. Se tocar o chão, a arena inteira explode!", host.Server.Chat);
        // Ana stands on the red line, 86% of the way from the muzzle to the mine.
        float3 perch = At(m, jade), target = At(m, aim), spot = math.lerp(perch + 1.5f * Up, target, 0.86f);
        ana.Move(new float3(spot.x, target.y, spot.z));
        Assert.True(host.RunUntil(() => host.Logged("JADE_MINAS_DISPARO"), 8));
        Assert.True(host.Logged("JADE_MINAS_DISPARO interceptado=True"));
        Assert.Contains("System Ana: Tiro interceptado! As minas continuam armadas.", host.Server.Chat);
        // Every mine still exists after the interception, and she took no damage.
        Assert.All(mines, e => Assert.True(m.Exists(e)));
        Assert.Equal(1000f, Health(m, ana.Character));
    }

    [Fact]
    public void J5_JadesDeathEndsTheMinefieldAndGivesBackHerSpeeds()
    {
        var (host, m, jade, _) = Fight();
        using var _ = host;
        Wound(m, jade, 0.25f);
        Assert.True(host.RunUntil(() => All<LifeTime>(m, Mine).Length > 0, 5));
        // KillEntity kills her directly. Within 2 seconds every mine must be gone and the field's
        // end logged.
        StatChangeUtility.KillEntity(m, jade, Entity.Null, host.Server.World.Time.ElapsedTime, StatChangeReason.Default, true);
        Assert.True(host.RunUntil(() => All<LifeTime>(m, Mine).Length == 0, 2));
        Assert.True(host.Logged("JADE_MINAS_CAMPO_ENCERRADO"));
        // Run speed is back at 4 after the perch had set it to zero, and no mine aim marker is
        // left.
        Assert.Equal(4f, m.GetComponentData<AiMoveSpeeds>(jade).Run.Value);
        Assert.Empty(Markers(m, 7.5f, 7.72f));
    }

    [Fact]
    public void J6_DuringAMechanicOnlyTheScriptedSnipeCastsAndJadesOwnHitsDoNoDamage()
    {
        var (host, m, jade, ana) = Fight();
        using var _ = host;
        // Before any mechanic, a 100-point hit from Jade lands: 1000 - 100 = 900.
        Hurt(m, ana.Character, jade, 100);
        host.Frame();
        Assert.Equal(900f, Health(m, ana.Character));
        Hurt(m, jade, ana.Character, 15000);
        Assert.True(host.RunUntil(() => host.Logged("JADE_SNIPE_NATIVO"), 5));
        Assert.True(m.GetComponentData<AbilityBar_Shared>(jade).SyncedIsCasting);
        // While the scripted snipe is casting, the same hit does nothing and health stays at 900.
        Hurt(m, ana.Character, jade, 100);
        host.Frame();
        Assert.Equal(900f, Health(m, ana.Character));
        // Any other cast Jade starts now is interrupted.
        m.AddComponentData(m.CreateEntity(), new AbilityCastStartedEvent { Character = jade, Ability = m.CreateEntity() });
        host.Frame();
        Assert.False(m.GetComponentData<AbilityBar_Shared>(jade).SyncedIsCasting);
    }

    [Fact]
    public void J7_OrphanMinesNearTheArenaAndStrayLaneMarkersAreSwept()
    {
        var (host, m, _, _) = Fight();
        using var _ = host;
        // Maps prefab hashes to prefab entities, used to instantiate real mines and markers.
        var prefabs = PrefabCollectionSystem.GetPrefabLookupMap(host.Server.World).GuidToEntityMap;
        Entity Place(int guid, float3 at)
        {
            var e = m.Instantiate(prefabs[new PrefabGUID(guid)]);
            m.SetComponentData(e, new Translation { Value = at });
            return e;
        }
        // One mine offset (8, 0, 3) from Home, one at the world origin far from the arena, and one
        // marker at Home.
        Entity orphan = Place(Mine, Home + new float3(8, 0, 3)), far = Place(Mine, new float3(0, 0, 0)), stray = Place(Marker, Home);
        // The effect's own prefab with the same traits is a template, not a stray marker: it stays.
        var template = prefabs[new PrefabGUID(Marker)];
        foreach (var marker in new[] { stray, template })
        {
            // The stray and the prefab template both get a 7.21-second lifetime and the Leap
            // sequence, so the sweep has to tell an instance from its prefab.
            m.SetComponentData(marker, new LifeTime { Duration = 7.21f, EndAction = LifeTimeEndAction.None });
            var sign = m.GetComponentData<SpawnSequenceForEntity>(marker);
            sign.SequenceGuid = new(TristanSignal.LeapSequence);
            m.SetComponentData(marker, sign);
        }
        // The 2 removed are the orphan mine and the stray marker; the far mine and the template
        // must survive.
        Assert.True(host.RunUntil(() => host.Logged("JADE_MINAS_LIMPEZA órfãs_removidas=2"), 4));
        Assert.False(m.Exists(orphan) || m.Exists(stray));
        Assert.True(m.Exists(far) && m.Exists(template));
    }

    // A Jade of the test's own with an encounter built as DungeonWolfScope builds it (Uriel's floor index), driven through
    // Update at chosen times; no frame runs, so nothing else acts in the world.
    static (JadeEncounter Jade, Entity Boss, World W, EntityManager M, Player Ana) Own(Loaded host)
    {
        // CastleFloorIndex and its Floor type are not public, so they are reached through
        // reflection.
        var index = typeof(Uriel.Plugin).Assembly.GetType("Uriel.Services.CastleFloorIndex");
        var floorAt = index.GetMethod("TryFloorAt");
        var room = index.GetNestedType("Floor", BindingFlags.NonPublic).GetProperty("Room");
        // args holds the heart of territory 107, Home and an out slot. After Invoke, args[2] holds
        // the Floor, whose Room is read through the reflected property.
        object[] args = { Uriel.Core.ObjectSpawn.GetHeartForTerritory(107), Home, null };
        floorAt.Invoke(null, args);
        var jade = new JadeEncounter(new ManualLogSource("Jade"), (Entity)args[0], (Entity)room.GetValue(args[2]), floorAt, room, Home);
        var w = host.Server.World;
        // The boss is instantiated from its prefab and put at Home, and each Update gets it as an
        // argument.
        var boss = w.EntityManager.Instantiate(PrefabCollectionSystem.GetPrefabLookupMap(w).GuidToEntityMap[new PrefabGUID(JadeEncounter.BossPrefab)]);
        w.EntityManager.SetComponentData(boss, new Translation { Value = Home });
        return (jade, boss, w, w.EntityManager, host.Server.Join("Ana", 0, AnaAt));
    }

    // Ana right under Jade's perch: the shot falls straight on her and can never pass through the decoy.
    static void UnderPerch(EntityManager m, Entity boss, Player ana) => ana.Move(At(m, boss) * new float3(1, 0, 1) + 10 * Up);

    [Fact]
    public void SnipeRoundsOpenBetween90And50PercentEvery30sAndAMissWipesTheRoomOnlyWithDamageOn()
    {
        using var host = new Loaded();
        var (jade, boss, w, m, ana) = Own(host);
        // 95% is above the 90% threshold, so Update at t=1 opens nothing; 80% at t=2 opens a
        // round.
        Wound(m, boss, 0.95f);
        jade.Update(w, boss, 1, true);
        Assert.False(jade.Active);
        Wound(m, boss, 0.8f);
        jade.Update(w, boss, 2, true);
        Assert.True(jade.Active);
        UnderPerch(m, boss, ana);
        // With the last argument false, the miss at t=6 leaves her at 1000. The round is still
        // open at 5.9 and closed at 6, 4 seconds after it started at 2.
        jade.Update(w, boss, 5.9, false);
        Assert.True(jade.Active);
        jade.Update(w, boss, 6, false);
        Assert.False(jade.Active);
        Assert.True(host.Logged("JADE_DISPARO tiro=1 acertou_boneco=False"));
        Assert.Equal(1000f, Health(m, ana.Character));
        // Closing the round puts Jade back at Home with run speed 4 and removes the aim marker.
        Near(Home, At(m, boss));
        Assert.Equal(4f, m.GetComponentData<AiMoveSpeeds>(boss).Run.Value);
        Assert.Empty(Markers(m, 4.69f, 4.83f));
        // Rounds open every 30 seconds: 31 is too early after the round at 2, and 32 opens the
        // next.
        jade.Update(w, boss, 31, true);
        Assert.False(jade.Active);
        jade.Update(w, boss, 32, true);
        Assert.True(jade.Active);
        UnderPerch(m, boss, ana);
        // With the last argument true, the missed shot at 36 kills her.
        jade.Update(w, boss, 36, true);
        Assert.True(m.GetComponentData<Health>(ana.Character).IsDead);
        // The reset is not logged until the aggro buffer holds an entry. After one default entry
        // is added, the next Update logs it, restores 20000 health and empties the buffer.
        Assert.False(host.Logged("JADE_TENTATIVA_REINICIADA"));
        m.GetBuffer<AggroBuffer>(boss).Add(default);
        jade.Update(w, boss, 36.1, true);
        Assert.True(host.Logged("JADE_TENTATIVA_REINICIADA"));
        Assert.Equal(20000f, Health(m, boss));
        Assert.Empty(m.GetBuffer<AggroBuffer>(boss).ToArray());
    }

    [Fact]
    public void BelowHalfCrossfireHitsOncePerVolleyThenASnipeFollowsAt30PercentTheMinefieldAndFullHealthEndsItAll()
    {
        using var host = new Loaded();
        var (jade, boss, w, m, ana) = Own(host);
        Wound(m, boss, 0.45f);
        // At t=100 with 45%, the snipe is closed and crossfire sector 1 of 4 starts; bullets only
        // appear at 100.15.
        jade.Update(w, boss, 100, true);
        Assert.True(host.Logged("JADE_MIRA_ENCERRADA"));
        Assert.True(host.Logged("JADE_FOGO_SETOR etapa=1/4"));
        Assert.Empty(All<Projectile>(m));
        jade.Update(w, boss, 100.15, true);
        var shot = m.GetComponentData<Projectile>(All<Projectile>(m)[0]);
        // She stands 55% along the first bullet's lane, on the floor at y 10.
        ana.Move(math.lerp(shot.StartPosition, shot.EndPosition, 0.55f) * new float3(1, 0, 1) + 10 * Up);
        jade.Update(w, boss, 100.35, true);
        jade.Update(w, boss, 100.55, true);
        // Exactly one hit across the two updates, from boss to player, for 18% of 1000.
        var hit = All<StatChangeEvent>(m).Single();
        var change = m.GetComponentData<StatChangeEvent>(hit);
        Assert.Equal((ana.Character, boss, -180f), (change.Entity, change.Source, change.Change));
        // ConsumeCrossfireDamage returns true for the event the encounter raised.
        Assert.True(jade.ConsumeCrossfireDamage(hit));
        // Sectors advance every 3 seconds: updates at 103, 106, 109 and 112 finish all four and
        // bring her home.
        for (int sector = 1; sector <= 4; sector++) jade.Update(w, boss, 100 + 3 * sector, true);
        Assert.False(jade.Active);
        Near(Home, At(m, boss));
        Assert.True(host.Logged("JADE_FOGO_SETOR etapa=4/4"));
        // A snipe follows 0.1 seconds after the last sector.
        jade.Update(w, boss, 112.1, true);
        Assert.True(host.Logged("JADE_MIRA tiro=1"));
        Wound(m, boss, 0.25f);
        // At 25% the final phase logs choice 0, the decoy is gone and mines are laid.
        jade.Update(w, boss, 113, true);
        Assert.True(host.Logged("JADE_FASE_FINAL escolha=0"));
        Assert.Empty(All<Immortal>(m, GameData.Guid("TM_Castle_ObjectDecor_TargetDummy_Vampire01").GuidHash));
        Assert.NotEmpty(All<LifeTime>(m, Mine));
        // Back at full health the encounter ends: mines cleared, inactive, run speed 4.
        Wound(m, boss, 1f);
        jade.Update(w, boss, 114, true);
        Assert.Empty(All<LifeTime>(m, Mine));
        Assert.False(jade.Active);
        Assert.Equal(4f, m.GetComponentData<AiMoveSpeeds>(boss).Run.Value);
    }

    [Fact]
    public void MineShotIsCaughtOnlyOnceItReachesTheBodyAndAShotThatLandsBlastsEveryMineAndKills()
    {
        using var host = new Loaded();
        var (jade, boss, w, m, ana) = Own(host);
        Wound(m, boss, 0.25f);
        // 25% at t=0 starts the minefield; the shot is resolved by t=6.4.
        jade.Update(w, boss, 0, true);
        float3 perch = At(m, boss), target = At(m, Markers(m, 7.5f, 7.72f).Single());
        var spot = math.lerp(perch + 1.5f * Up, target, 0.86f);
        ana.Move(new float3(spot.x, target.y, spot.z));
        jade.Update(w, boss, 6, true);
        // At t=6 one marker lasting about 0.93 seconds appears, and one lasting about 0.43 is
        // aimed at the boss.
        Assert.Single(Markers(m, 0.92f, 0.94f));
        Assert.Equal(boss, m.GetComponentData<SpawnSequenceForEntity>(Markers(m, 0.42f, 0.44f).Single()).Target.GetEntityOnServer());
        // At 6.2 the shot has not yet reached her body; at 6.4 it is caught.
        jade.Update(w, boss, 6.2, true);
        Assert.False(host.Logged("JADE_MINAS_DISPARO"));
        jade.Update(w, boss, 6.4, true);
        Assert.True(host.Logged("JADE_MINAS_DISPARO interceptado=True"));
        int mines = All<LifeTime>(m, Mine).Length;
        // Cancel removes every mine at once.
        jade.Cancel(w, boss);
        Assert.Empty(All<LifeTime>(m, Mine));
        // A fresh attempt; Ana stands just past the mine, off the shot's line.
        jade = Own(host).Jade;
        jade.Update(w, boss, 0, true);
        perch = At(m, boss);
        target = At(m, Markers(m, 7.5f, 7.72f).Single());
        // 1.5 units past the mine, away from the perch, so the shot passes beside her.
        var past = math.normalizesafe(target.xz - perch.xz) * 1.5f;
        ana.Move(target + new float3(past.x, 0, past.y));
        jade.Update(w, boss, 6, true);
        jade.Update(w, boss, 6.4, true);
        Assert.True(host.Logged("JADE_MINAS_DISPARO interceptado=False"));
        // A landed shot adds one blast marker of about 1.17 seconds per mine and kills her.
        Assert.Equal(mines, Markers(m, 1.16f, 1.18f).Length);
        Assert.True(m.GetComponentData<Health>(ana.Character).IsDead);
    }

    // Jade's client drawing: markers made by the server's signal code reach the client through the network's replication.
    static (Loaded Host, Server Server, EntityManager M, Player Ana, Entity Boss) Drawing()
    {
        // client: true adds a client world. It listens to a second server's world, so markers
        // published there replicate to it.
        var host = new Loaded(client: true);
        var server = new Server();
        host.Client.Listen(server.World);
        var m = server.EntityManager;
        // The boss is a bare entity with only a Translation; the drawings read their anchor from
        // it.
        var boss = m.CreateEntity();
        m.AddComponentData(boss, new Translation { Value = new float3(-1150, 15, -462) });
        return (host, server, m, server.Join("Ana", 0, AnaAt), boss);
    }

    /// <summary>
    /// Every engine object with that name, paired with its LineRenderer.
    /// </summary>
    static LineRenderer[] Lines(string name) =>
        EngineHost.Objects.Where(o => o.name == name).Select(o => o.GetComponent<LineRenderer>()).ToArray();

    static float3 Point(LineRenderer line, int i) { var p = line.GetPosition(i); return new(p.x, p.y, p.z); }

    [Fact]
    public void J8_ClientDrawsJadeTristanBelmontAndCristinaMarkersWhileTheyLast()
    {
        var (host, server, m, ana, boss) = Drawing();
        using var _ = host;
        using var __ = server;
        var w = server.World;
        float3 mine = new(-1162.5f, 10, -472.5f), blast = new(-1152.5f, 10, -462.5f), muzzle = new(-1152.7357f, 16.524f, -459.0995f);
        // One marker of each kind is published on the server; one frame then replicates and draws
        // them.
        TristanSignal.PublishJadeAim(w, ana.Character, boss, AnaAt, JadeEncounter.AimMarkerLifetime(1, false), [(ana.Character, ana.User, AnaAt)]);
        TristanSignal.PublishJadeMine(w, mine, JadeEncounter.MineShotMarkerTime, boss);
        TristanSignal.PublishJadeMine(w, blast, JadeEncounter.MineBlastMarkerTime);
        TristanSignal.PublishJadeShotSound(w, muzzle);
        TristanSignal.PublishExecutionLane(w, new float3(-1120, 5, -470), new float3(-1125, 5, -462));
        TristanSignal.PublishBelmontLane(w, new float3(-1117.5f, 20, -467.5f), 7.21f);
        TristanSignal.PublishCristinaMark(w, AnaAt, 15.39f, ana.Character);
        host.Frame();
        // The first pass: the tracer still at the muzzle, the blast ring at its smallest.
        var tracer = Lines("JadeCampoMinado").Single(l => l.positionCount == 2);
        var ring = Lines("JadeCampoMinado").Single(l => l.positionCount == 24);
        // The tracer begins 1.5 above the boss at (-1150, 15, -462), with both ends there, and
        // heads to 0.04 above the mine.
        float3 from = new float3(-1150, 16.5f, -462), to = mine + 0.04f * Up;
        Near(from, Point(tracer, 0));
        Near(from, Point(tracer, 1));
        Assert.True(ring.loop);
        // The blast ring starts at radius 0.5, 0.14 above the blast point, fully opaque.
        Near(blast + new float3(0.5f, 0.14f, 0), Point(ring, 0));
        Assert.Equal(1f, ring.startColor.a, 2);
        // After 1.1 seconds the tracer's tail is 77% of the way and its head is at the mine; the
        // ring has grown to radius 2.8 and faded out.
        host.Run(1.1);
        Near(math.lerp(from, to, 0.77f), Point(tracer, 0));
        Near(to, Point(tracer, 1));
        Near(blast + new float3(2.8f, 0.14f, 0), Point(ring, 0));
        Assert.Equal(0f, ring.startColor.a, 2);
        var aim = Lines("JadeMiraTraida").Single();
        // The aim runs from the muzzle to 0.95 above the player; the ground mark sits under the
        // muzzle at height 10.16.
        Near(muzzle, Point(aim, 0));
        Near(AnaAt + 0.95f * Up, Point(aim, 1));
        Near(new float3(-1152.7357f, 10.16f, -459.0995f), Point(Lines("JadeMiraNoChao").Single(), 0));
        var sounds = host.Client.World.GetExistingSystemManaged<ProjectM.Audio.StudioManagerSystem>().StudioManager.StudioSystem.Instances;
        // Exactly one sound instance, started and released, plays at the muzzle.
        Assert.Single(sounds, s => s.Started && s.Released && math.distance(muzzle, new float3(s.Attributes.position.x, s.Attributes.position.y, s.Attributes.position.z)) < 0.01f);
        var lane = Lines("TristanAviso").Single();
        // Lane ends are lifted 0.08, and the first end gets a looser 0.1 tolerance.
        Near(new float3(-1120, 5.08f, -470), Point(lane, 0), 0.1f);
        Near(new float3(-1125, 5.08f, -462), Point(lane, 1));
        var whip = Lines("BelmontFaixaChicote").Single();
        // The whip lane is drawn along z, 2.5 either side of its centre, 0.055 up.
        Near(new float3(-1117.5f, 20.055f, -470), Point(whip, 0));
        Near(new float3(-1117.5f, 20.055f, -465), Point(whip, 1));
        var halo = Lines("CristinaAviso").Single();
        // Cristina's halo is a 64-point ring of radius 1.35, 0.09 above the player.
        Assert.Equal(64, halo.positionCount);
        Near(AnaAt + new float3(1.35f, 0.09f, 0), Point(halo, 0));
        // Every marker entity is destroyed on the server; after two frames no drawing of any kind
        // is left.
        foreach (var e in All<PrefabGUID>(m, Marker)) m.DestroyEntity(e);
        host.Frame();
        host.Frame();
        Assert.Empty(new[] { "JadeCampoMinado", "JadeMiraTraida", "JadeMiraNoChao", "TristanAviso", "BelmontFaixaChicote", "CristinaAviso" }.SelectMany(Lines));
    }

    /// <summary>
    /// Finds the line whose point at index lies within 0.05 of at. Single fails on none or several,
    /// so each call proves one unique drawing.
    /// </summary>
    static LineRenderer Drawn(string name, int index, float3 at) =>
        Lines(name).Single(l => l.positionCount > index && math.distance(Point(l, index), at) < 0.05f);

    [Fact]
    public void ClientAimPosesJadeOnceUnlessSheIsCastingGroundsTheMineLineAndReportsAMissingShaderOnce()
    {
        var (host, server, m, ana, boss) = Drawing();
        using var _ = host;
        using var __ = server;
        var w = server.World;
        // A second shooter that is already casting, at the boss's position.
        var caster = m.CreateEntity();
        m.AddComponentData(caster, new Translation { Value = new float3(-1150, 15, -462) });
        m.AddComponentData(caster, new AbilityBar_Shared { SyncedIsCasting = true });
        var shaders = EngineHost.Shaders.ToArray();
        // With the shader set emptied, drawing both aims gives one error log and no JadeMira
        // objects. The set is restored in finally for the rest of this test and the others.
        EngineHost.Shaders.Clear();
        try
        {
            TristanSignal.PublishJadeAim(w, ana.Character, boss, AnaAt, JadeEncounter.AimMarkerLifetime(0, false), [(ana.Character, ana.User, AnaAt)]);
            TristanSignal.PublishJadeAim(w, Entity.Null, caster, new float3(-1162.5f, 10, -472.5f), JadeEncounter.AimMarkerLifetime(1, true), [(ana.Character, ana.User, AnaAt)]);
            host.Run(0.2);
            Assert.Single(host.Log, line => line.Contains("JADE_MIRA_VISUAL_ERRO"));
            Assert.DoesNotContain(EngineHost.Objects, o => o.name.StartsWith("JadeMira"));
        }
        finally { EngineHost.Shaders.UnionWith(shaders); }
        var cm = host.Client.World.EntityManager;
        // A client model entity whose HybridModel points at the client mirror of a server entity.
        Entity Model(Entity gameplay)
        {
            var model = cm.CreateEntity();
            cm.AddComponentData(model, new HybridModel { GameplayEntity = host.Client.Mirror(gameplay) });
            return model;
        }
        // The boss's model reaches an animator entity through HybridModelDOTSAnimator, while the
        // casting shooter's model holds the buffer itself.
        var animator = cm.CreateEntity();
        cm.AddBuffer<AnimatorPlayAnimationBuffer>(animator);
        cm.AddComponentData(Model(boss), new HybridModelDOTSAnimator { AnimatorEntity = animator });
        var casting = Model(caster);
        cm.AddBuffer<AnimatorPlayAnimationBuffer>(casting);
        // The pose arrives within 2 seconds, and a further second later there is still exactly one
        // clip.
        Assert.True(host.RunUntil(() => cm.GetBuffer<AnimatorPlayAnimationBuffer>(animator).Length > 0, 2));
        host.Run(1);
        var clip = cm.GetBuffer<AnimatorPlayAnimationBuffer>(animator).ToArray().Single();
        Assert.Equal(Animator.StringToHash("Bandit_SnipeShot_Antip"), clip.StateNameHash);
        Assert.Equal("Bandit_SnipeShot_Antip", clip.Animation.ToString());
        // The clip lasts between 3.2 and 3.78 seconds, and the shooter that was casting gets none.
        Assert.InRange(clip.Duration, 3.2f, 3.78f);
        Assert.Empty(cm.GetBuffer<AnimatorPlayAnimationBuffer>(casting).ToArray());
        Drawn("JadeMiraTraida", 0, new float3(-1157.3253f, 16.538441f, -459.0995f));
        // The mine line meets the floor where it sinks under a body's height (1.95) over the mine.
        Drawn("JadeMiraNoChao", 0, new float3(-1159.6237f, 10.16f, -468.5526f));
        Drawn("JadeMiraNoChao", 1, new float3(-1162.5f, 10.16f, -472.5f));
    }

    [Fact]
    public void ClientDecodesEachLaneWhipTetherAndRingKindAndRingsFollowTheirTarget()
    {
        var (host, server, m, ana, boss) = Drawing();
        using var _ = host;
        using var __ = server;
        var w = server.World;
        // c is a centre, safe lies 10 along +x from it, o is a chain origin and far lies 10 along
        // -x.
        float3 c = new(-1117.5f, 20, -467.5f), safe = c + new float3(10, 0, 0), o = new(-1110, 20, -460), far = c - new float3(10, 0, 0);
        // The publishes differ only in duration or arguments, and the client must pick the
        // matching drawing from them.
        TristanSignal.PublishBelmontLane(w, c, 7.33f);
        TristanSignal.PublishBelmontLane(w, safe, 8.33f);
        TristanSignal.PublishBelmontChain(w, boss, o, c);
        TristanSignal.PublishBelmontChain(w, Entity.Null, o, far);
        TristanSignal.PublishCristinaMark(w, c, 9.19f, default, boss);
        TristanSignal.PublishCristinaMark(w, c, 9.23f);
        TristanSignal.PublishCristinaMark(w, safe, 9.11f);
        TristanSignal.PublishCristinaMark(w, AnaAt, 15.47f, ana.Character);
        TristanSignal.PublishFinaleCircle(w, c, true);
        host.Frame();
        Drawn("BelmontFaixaChicote", 1, c + new float3(2.5f, 0.055f, 0));
        var tile = Drawn("BelmontFaixaChicote", 1, safe + new float3(2.5f, 0.055f, 0));
        // The safe tile is 5 wide and drawn greener than red.
        Assert.True(tile.startWidth == 5f && tile.startColor.g > tile.startColor.r);
        // A chain with a source starts 1 above the boss; the one without starts 1 above o.
        Drawn("BelmontFaixaChicote", 0, new float3(-1150, 16, -462));
        Drawn("BelmontFaixaChicote", 1, c + Up);
        Drawn("BelmontFaixaChicote", 0, o + Up);
        Drawn("BelmontFaixaChicote", 1, far + Up);
        // A mark with a boss draws a tether from 1.45 above the boss to 0.9 above c. The plain
        // marks are rings of radius 2.8 and 2.5, and the player's ring has radius 1.35.
        Drawn("CristinaAviso", 0, new float3(-1150, 16.45f, -462));
        Drawn("CristinaAviso", 1, c + 0.9f * Up);
        Drawn("CristinaAviso", 1, c + new float3(2.8f, 0.09f, 0));
        Assert.Equal(2.5f, Drawn("CristinaAviso", 1, safe + new float3(0, 0.09f, 2.5f)).startWidth);
        Drawn("CristinaAviso", 0, AnaAt + new float3(1.35f, 0.09f, 0));
        // The finale circle is a 64-point ring of radius 3, 0.08 up.
        Assert.Equal(64, Drawn("TristanAviso", 0, c + new float3(3, 0.08f, 0)).positionCount);
        // Ana moves on the client: her ring goes with her.
        var cm = host.Client.World.EntityManager;
        // Moving the player's client mirror 4 along x moves her ring's first point from an offset
        // of 1.35 to 5.35 within 0.1 seconds.
        cm.SetComponentData(host.Client.Mirror(ana.Character), new Translation { Value = AnaAt + new float3(4, 0, 0) });
        host.Run(0.1);
        Drawn("CristinaAviso", 0, AnaAt + new float3(5.35f, 0.09f, 0));
    }
}
