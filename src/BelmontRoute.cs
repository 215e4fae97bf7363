using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Tiles;
using Unity.Entities;
using Unity.Mathematics;

namespace WolfDashMechanic;

// A walking route inside Belmont's arena, with the same tile collision as ReadWalkableTiles.
// A single point (the destination) means a clear straight path; more points mean something is in between.
internal static class BelmontRoute
{
    // A 1-unit grid with 4 neighbours. A cell free within a radius of .55 (more than half a step)
    // ensures no wall passes between two free neighbouring cells. The straight stretch uses .3 and
    // samples every .25, so any wall that crosses the stretch is seen.
    const float Step = 1f, CellClearance = .55f, LineClearance = .3f, Sample = .25f;
    static readonly int2[] Neighbours = { new(1, 0), new(-1, 0), new(0, 1), new(0, -1) };

    internal static bool TryFind(World world, float3 from, float3 to, Func<float3, bool> inArena, List<float3> route)
    {
        route.Clear();
        if (!inArena(from) || !inArena(to) || !AngelWave.TryGetRoomTiles(world, out TileWorld tiles)) return false;
        TileMapCollisionMath.TilePolygons collision = TileCollisionHelper.CreateLinePolygon();
        try
        {
            TileMapCollisionMath.MapData map = TileCollisionHelper.CreateMapData(collision, tiles);
            byte level = TileLayerUtility.GetHeightLevel(from.y);
            bool Clear(float3 a, float3 b)
            {
                int samples = (int)math.ceil(math.distance(a.xz, b.xz) / Sample);
                for (int i = 0; i <= samples; i++)
                {
                    float3 point = samples == 0 ? a : a + (b - a) * ((float)i / samples);
                    if (!inArena(point) || TileMapCollisionMath.CheckStaticCircle(ref map, point.xz, level, LineClearance, MapCollisionFlags.SolidCollision)) return false;
                }
                return true;
            }
            if (Clear(from, to)) { route.Add(to); return true; }

            // Breadth-first search from the cell of `from` to the cell of `to`; both count even against
            // a wall, because the player or the boss is already there.
            int2 start = Cell(from), goal = Cell(to);
            var previous = new Dictionary<int2, int2> { [start] = start };
            var open = new Queue<int2>();
            open.Enqueue(start);
            while (open.Count > 0 && !previous.ContainsKey(goal))
            {
                int2 cell = open.Dequeue();
                foreach (int2 step in Neighbours)
                {
                    int2 next = cell + step;
                    if (previous.ContainsKey(next)) continue;
                    float3 center = Center(next, from.y);
                    if (!next.Equals(goal) && (!inArena(center)
                        || TileMapCollisionMath.CheckStaticCircle(ref map, center.xz, level, CellClearance, MapCollisionFlags.SolidCollision))) continue;
                    previous[next] = cell;
                    open.Enqueue(next);
                }
            }
            if (!previous.ContainsKey(goal)) return false;

            var path = new List<float3> { to };
            for (int2 cell = previous[goal]; !cell.Equals(start); cell = previous[cell]) path.Add(Center(cell, from.y));
            path.Add(from);
            path.Reverse();
            // Pulls the string: from each point it goes on to the farthest one visible in a straight line.
            // Grid neighbours are already walkable, so it always advances at least one point.
            for (int at = 0; at < path.Count - 1;)
            {
                int next = path.Count - 1;
                while (next > at + 1 && !Clear(path[at], path[next])) next--;
                route.Add(path[next]);
                at = next;
            }
            return true;
        }
        finally { collision.Dispose(); }
    }

    static int2 Cell(float3 point) => (int2)math.floor(point.xz / Step);
    static float3 Center(int2 cell, float height) => new((cell.x + .5f) * Step, height, (cell.y + .5f) * Step);
}
