// Stand-in for Uriel's plot services: plot and castle-heart resolution, block coordinates and the castle floor index built from the layout (not the real Uriel).
using System.Collections.Generic;
using ProjectM;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Uriel.Services
{
    public sealed partial class ObjectSpawnService
    {
        // The plot whose bounds hold the position, and its castle heart (Entity.Null when no castle stands there).
        internal bool TryResolvePlot(float3 position, out Entity heart, out int territory)
        {
            foreach (var layout in Core.Events.Plots)
            {
                var b = layout.Bounds;
                if (position.x < b.x || position.x >= b.z || position.z < b.y || position.z >= b.w) continue;
                territory = layout.Territory;
                heart = GetHeartForTerritory(territory);
                return true;
            }
            heart = Entity.Null;
            territory = -1;
            return false;
        }

        // The block on the 5-unit grid (the game's territory blocks use the same coordinates).
        public static int2 ConvertPosToBlockCoord(float3 position) => (int2)math.floor(position.xz / 5f);

        // The castle heart standing on the plot's heart tile.
        public Entity GetHeartForTerritory(int territory)
        {
            if (Core.Server is not { } world || Core.Events?.LayoutFor(territory, false) is not { } layout) return Entity.Null;
            var manager = world.EntityManager;
            using var query = manager.CreateEntityQuery(new EntityQueryDesc
            {
                Options = EntityQueryOptions.IncludeDisabled | EntityQueryOptions.IncludeSpawnTag,
                All = new[] { ComponentType.ReadOnly<CastleHeart>(), ComponentType.ReadOnly<TilePosition>() },
            });
            foreach (var heart in query.ToEntityArray(Allocator.Temp))
                if (manager.GetComponentData<TilePosition>(heart).Tile.Equals(layout.HeartTile)) return heart;
            return Entity.Null;
        }

        public static bool CastleClaimedAndAlive(Entity heart)
        {
            if (Core.Server is not { } world) return false;
            var manager = world.EntityManager;
            return manager.HasComponent<CastleHeart>(heart) && !manager.HasComponent<Dead>(heart)
                && !(manager.TryGetComponentData(heart, out Health health) && health.IsDead);
        }
    }

    // Every floor tile of a castle, from its plot's rooms; each room gets an entity in the server world.
    internal static partial class CastleFloorIndex
    {
        internal sealed partial class Floor
        {
            internal Floor(Entity room, float3 position) { Room = room; Position = position; }
            // Entity.Null for floor outside rooms.
            public Entity Room { get; }
            // The tile centre at floor height.
            public float3 Position { get; }
        }

        sealed partial class Index
        {
            internal readonly List<Floor> All = new();
            internal readonly Dictionary<int2, List<Floor>> Cells = new();
        }

        static readonly Dictionary<Entity, Index> byHeart = new();
        static ulong indexedWorld;

        // The tile under the position: same 5x5 cell, nearest floor within 2.5 units of height.
        public static bool TryFloorAt(Entity heart, float3 position, out Floor floor)
        {
            floor = null;
            if (For(heart)?.Cells.GetValueOrDefault(ObjectSpawnService.ConvertPosToBlockCoord(position)) is not { } tiles) return false;
            foreach (var tile in tiles)
                if (math.abs(tile.Position.y - position.y) <= 2.5f
                    && (floor == null || math.abs(tile.Position.y - position.y) < math.abs(floor.Position.y - position.y)))
                    floor = tile;
            return floor != null;
        }

        public static IEnumerable<Floor> All(Entity heart) => For(heart)?.All ?? new List<Floor>();

        internal static void Reset() => byHeart.Clear();

        static Index For(Entity heart)
        {
            if (Core.Server is not { } world || Core.Events == null || heart == Entity.Null) return null;
            if (indexedWorld != world.SequenceNumber)
            {
                byHeart.Clear();
                indexedWorld = world.SequenceNumber;
            }
            if (byHeart.TryGetValue(heart, out var index)) return index;
            foreach (var layout in Core.Events.Plots)
            {
                if (Core.ObjectSpawn.GetHeartForTerritory(layout.Territory) != heart) continue;
                index = new Index();
                foreach (var room in layout.Rooms)
                {
                    Entity entity = room.Open ? Entity.Null : world.EntityManager.CreateEntity();
                    foreach (var cells in room.Cells)
                        for (float x = cells.x; x < cells.z; x += 5)
                            for (float z = cells.y; z < cells.w; z += 5)
                            {
                                var floor = new Floor(entity, new float3(x + 2.5f, room.Y, z + 2.5f));
                                index.All.Add(floor);
                                var cell = ObjectSpawnService.ConvertPosToBlockCoord(floor.Position);
                                if (!index.Cells.TryGetValue(cell, out var list)) index.Cells[cell] = list = new();
                                list.Add(floor);
                            }
                }
                return byHeart[heart] = index;
            }
            return null;
        }
    }
}
