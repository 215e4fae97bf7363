// Stand-in for Uriel's unit spawn service: the spawn queue, unit creation from the game's prefabs, deaths and the containment leash (not the real Uriel).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Uriel.Services
{
    public static partial class UnitSpawnService
    {
        // The marker buff Uriel puts on every unit it spawns.
        internal const int UnitMarkerBuff = -1954355403;
        static readonly List<(Order Order, CastleEventService.Run Run, CastleEventService.RunGroup Group)> queue = new();
        static readonly List<Tracked> living = new();
        static double nextLeash;

        public sealed partial class Order
        {
            public int Guid;
            public string Tag;
            public bool Boss;
            public int Territory;
            // A unit prefab whose faction the spawned unit takes (0 = its own).
            public int FactionFrom;
            public Entity Heart;
            public Containment Contain;
            public float3 Spot;
            public int Level;
        }

        public sealed partial class Containment
        {
            public Entity Room { get; private set; }
            internal string Kind;
            internal float Radius;

            // From a marker's text: "room" binds to the room under the point, "storey,<m>" to the storey within m metres.
            internal static Containment For(Entity heart, float3 at, string text)
            {
                string[] parts = (text ?? "").Split(',');
                switch (parts[0].Trim().ToLowerInvariant())
                {
                    case "room":
                        return new Containment { Kind = "room", Room = CastleFloorIndex.TryFloorAt(heart, at, out var floor) ? floor.Room : Entity.Null };
                    case "storey":
                        return new Containment
                        {
                            Kind = "storey",
                            Radius = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float radius) ? radius : 12f,
                        };
                    default:
                        return null;
                }
            }
        }

        internal sealed partial class Tracked
        {
            public Entity Unit;
            internal Order Order;
            internal float3 Home;
            internal bool Dead;
        }

        // Queues one unit of a run's group; it spawns at `at` on the next tick while the run is active.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnqueueAt(float3 at, int territory, int guid, Entity heart, Containment contain, int level,
            CastleEventService.RunGroup group, string tag, CastleEventService.Run run, bool boss)
        {
            queue.Add((new Order { Guid = guid, Tag = tag, Boss = boss, Territory = territory, Heart = heart, Contain = contain, Spot = at, Level = level }, run, group));
            group.Queued++;
        }

        internal static void SpawnQueued()
        {
            var batch = queue.ToArray();
            queue.Clear();
            foreach (var (order, run, group) in batch)
            {
                group.Queued--;
                if (!Core.Events.IsActive(run)) continue;
                Entity unit = Spawn(order, out string error);
                if (unit == Entity.Null)
                {
                    Core.Log.LogWarning($"Uriel: {order.Tag} not spawned: {error}");
                    continue;
                }
                // Spot is read after the spawn: hooks may have moved the unit's home.
                var entry = new Tracked { Unit = unit, Order = order, Home = order.Spot };
                group.Units.Add(entry);
                group.Spawned++;
                living.Add(entry);
            }
        }

        // Creates the unit from the game's prefab (a plain unit when the prefab is missing) at the order's spot.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Entity Spawn(Order order, out string error)
        {
            error = null;
            if (Core.Server is not { } world)
            {
                error = "no server world";
                return Entity.Null;
            }
            var manager = world.EntityManager;
            var prefabs = PrefabCollectionSystem.GetPrefabLookupMap(world).GuidToEntityMap;
            Entity unit;
            if (prefabs.TryGetValue(new PrefabGUID(order.Guid), out Entity prefab) && manager.Exists(prefab)) unit = manager.Instantiate(prefab);
            else
            {
                unit = manager.CreateEntity();
                manager.AddComponentData(unit, new PrefabGUID(order.Guid));
                manager.AddComponentData(unit, new Health { Value = 1000, MaxHealth = new ModifiableFloat(1000), MaxRecoveryHealth = 1000 });
                manager.AddComponentData(unit, new UnitLevel { Level = new ModifiableInt(1) });
                manager.AddComponentData(unit, new AggroConsumer());
            }
            manager.AddComponentData(unit, new Translation { Value = order.Spot });
            manager.AddComponentData(unit, new LastTranslation { Value = order.Spot });
            manager.AddComponentData(unit, new SpawnTransform { Position = order.Spot });
            if (order.Level > 0) manager.AddComponentData(unit, new UnitLevel { Level = new ModifiableInt(order.Level) });
            if (order.FactionFrom != 0 && prefabs.TryGetValue(new PrefabGUID(order.FactionFrom), out Entity source)
                && manager.TryGetComponentData(source, out FactionReference faction))
                manager.AddComponentData(unit, faction);
            var marker = new PrefabGUID(UnitMarkerBuff);
            Entity buff = prefabs.TryGetValue(marker, out Entity buffPrefab) ? manager.Instantiate(buffPrefab) : manager.CreateEntity();
            manager.AddComponentData(buff, marker);
            (manager.HasBuffer<BuffBuffer>(unit) ? manager.GetBuffer<BuffBuffer>(unit) : manager.AddBuffer<BuffBuffer>(unit))
                .Add(new BuffBuffer { PrefabGuid = marker, Entity = buff });
            return unit;
        }

        // The frame's death events, plus a death for each living unit found dead or gone.
        internal static NativeArray<DeathEvent> CollectDeaths(World world)
        {
            var manager = world.EntityManager;
            var deaths = new List<DeathEvent>();
            using (var query = manager.CreateEntityQuery(ComponentType.ReadOnly<DeathEvent>()))
                deaths.AddRange(query.ToComponentDataArray<DeathEvent>(Allocator.Temp));
            foreach (var unit in living)
                if (!deaths.Exists(death => death.Died == unit.Unit) && (!manager.Exists(unit.Unit) || manager.HasComponent<Dead>(unit.Unit)
                    || manager.TryGetComponentData(unit.Unit, out Health health) && health.IsDead))
                    deaths.Add(new DeathEvent { Died = unit.Unit });
            return new NativeArray<DeathEvent>(deaths.ToArray(), Allocator.Temp);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleDeaths(NativeArray<DeathEvent> deaths)
        {
            foreach (var death in deaths)
            {
                int index = living.FindIndex(unit => unit.Unit == death.Died);
                if (index < 0) continue;
                living[index].Dead = true;
                living.RemoveAt(index);
            }
        }

        // Why the unit at `position` is outside its containment ("room", "room-nofloor", "storey"), or null.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string Breach(Tracked unit, float3 position)
        {
            var contain = unit.Order.Contain;
            if (contain == null) return null;
            if (contain.Kind == "storey")
                return math.abs(position.y - unit.Home.y) > 1.5f || math.distancesq(position.xz, unit.Home.xz) > contain.Radius * contain.Radius ? "storey" : null;
            if (!CastleFloorIndex.TryFloorAt(unit.Order.Heart, position, out var floor)) return "room-nofloor";
            return floor.Room == contain.Room ? null : "room";
        }

        // Once a second of world time: units outside their containment are put back home.
        internal static void Leash(World world)
        {
            if (world.Time.ElapsedTime < nextLeash && nextLeash - world.Time.ElapsedTime <= 1) return;
            nextLeash = world.Time.ElapsedTime + 1;
            var manager = world.EntityManager;
            foreach (var unit in living)
            {
                if (!manager.TryGetComponentData(unit.Unit, out Translation at) || Breach(unit, at.Value) is not { } reason) continue;
                manager.SetComponentData(unit.Unit, new Translation { Value = unit.Home });
                if (manager.HasComponent<LastTranslation>(unit.Unit)) manager.SetComponentData(unit.Unit, new LastTranslation { Value = unit.Home });
                Core.Log.LogInfo($"Uriel: {unit.Order.Tag} {unit.Unit} back home ({reason})");
            }
        }

        internal static void Forget(CastleEventService.Run run)
        {
            queue.RemoveAll(entry => entry.Run == run);
            foreach (var group in run.Groups)
            {
                group.Queued = 0;
                living.RemoveAll(group.Units.Contains);
            }
        }

        internal static void Reset()
        {
            queue.Clear();
            living.Clear();
            nextLeash = 0;
        }
    }
}
