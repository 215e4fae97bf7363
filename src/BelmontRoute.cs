using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Tiles;
using Unity.Entities;
using Unity.Mathematics;

namespace WolfDashMechanic;

// Rota a pé dentro da arena de Belmont, com a mesma colisão de tiles de ReadWalkableTiles.
// Um único ponto (o destino) quer dizer caminho reto livre; mais pontos, que algo está no meio.
internal static class BelmontRoute
{
    // Grade de 1 unidade com vizinhança 4. Uma célula livre num raio de .55 (mais que meio passo)
    // garante que nenhuma parede passa entre duas células vizinhas livres. O trecho reto usa .3 e
    // amostras a cada .25, então qualquer parede que cruze o trecho é vista.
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

            // Busca em largura da célula de `from` até a de `to`; as duas valem mesmo encostadas
            // numa parede, porque o jogador ou o chefe já está ali.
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
            // Puxa o fio: de cada ponto segue até o mais distante visível em linha reta. Vizinhos da
            // grade já são transitáveis, então sempre se avança ao menos um ponto.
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
