// Stand-in for Uriel's castle event service: the layout file, runs on a plot, group doors held and released (not the real Uriel).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using ProjectM;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Uriel.Services
{
    // The event file: one layout per plot, keyed by the territory index ("11").
    public sealed partial class EventFile
    {
        public Dictionary<string, CastleEventService.Layout> Layouts { get; } = new();

        internal static EventFile Read(string path)
        {
            var file = new EventFile();
            foreach (var plot in JsonNode.Parse(File.ReadAllText(path))!["plots"]!.AsArray())
            {
                var layout = new CastleEventService.Layout
                {
                    Territory = (int)plot["territory"],
                    HeartTile = new int2((int)plot["heartTile"][0], (int)plot["heartTile"][1]),
                    Bounds = Rect(plot["bounds"]),
                };
                foreach (var room in plot["rooms"]!.AsArray())
                    layout.Rooms.Add(new RoomPlan((string)room["name"], (float)room["y"], (bool?)room["open"] ?? false,
                        room["cells"]!.AsArray().Select(Rect).ToList()));
                foreach (var entry in plot["groups"]!.AsArray())
                {
                    var group = new CastleEventService.Group
                    {
                        Name = (string)entry["name"], Unit = (int)entry["unit"], Boss = (bool?)entry["boss"] ?? false,
                        Level = (int?)entry["level"] ?? 0, Door = entry["door"]?.AsArray().Select(v => (float)v).ToArray(),
                    };
                    foreach (var marker in entry["markers"]!.AsArray())
                        group.Markers.Add(new CastleEventService.Marker((string)marker["id"], (float)marker["at"][0],
                            (float)marker["at"][1], (float)marker["at"][2], (string)marker["contain"]));
                    layout.Groups.Add(group);
                }
                file.Layouts[layout.Territory.ToString(CultureInfo.InvariantCulture)] = layout;
            }
            return file;
        }

        static float4 Rect(JsonNode node) => new((float)node[0], (float)node[1], (float)node[2], (float)node[3]);
    }

    // A room of a plot: floor tiles on the 5-unit grid at height Y, cells given as x0,z0,x1,z1 rectangles.
    // An open room is floor outside any room (corridors, the entrance).
    internal sealed partial record RoomPlan(string Name, float Y, bool Open, List<float4> Cells);

    public sealed partial class CastleEventService
    {
        EventFile _file;
        readonly Dictionary<int, Run> _runs = new();
        readonly List<HeldDoor> held = new();
        readonly HashSet<(int, float3)> closedDoors = new();

        internal CastleEventService(EventFile file) { _file = file; }
        internal int PlotCount => _file.Layouts.Count;
        internal IEnumerable<Layout> Plots => _file.Layouts.Values;
        internal bool IsActive(Run run) => _runs.TryGetValue(run.Territory, out var active) && active == run;

        public sealed partial class Layout
        {
            public List<Group> Groups { get; } = new();
            internal int Territory;
            internal int2 HeartTile;
            internal float4 Bounds; // x0, z0, x1, z1
            internal readonly List<RoomPlan> Rooms = new();
        }

        public sealed partial class Group
        {
            public string Name { get; set; }
            public List<Marker> Markers { get; } = new();
            public float[] Door { get; set; }
            public int Unit { get; set; }
            public bool Boss { get; set; }
            public int Level { get; set; }
        }

        public sealed partial class Marker
        {
            internal Marker(string id, float x, float y, float z, string contain) { Id = id; X = x; Y = y; Z = z; Contain = contain; }
            public object Id { get; }
            public float X { get; }
            public float Y { get; }
            public float Z { get; }
            // "room" (stay in the marker's room), "storey,<metres>" (same storey, within that distance) or empty.
            public string Contain { get; set; }
        }

        public sealed partial class HeldDoor
        {
            public bool WasOpen { get; set; }
            internal int Territory;
            internal float3 Position;
            internal bool Released;
        }

        public sealed partial class Run
        {
            public int Territory;
            public Entity Heart;
            public List<RunGroup> Groups = new();
        }

        public sealed partial class RunGroup
        {
            public string Name;
            public int Spawned;
            public bool Cleared;
            public HeldDoor Door;
            internal int Queued;
            internal readonly List<UnitSpawnService.Tracked> Units = new();
        }

        // Starts the layout of the caller's plot: holds the group doors and queues every marker's unit (spawned on the next tick).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string StartRun(Entity character, bool admin, string eventName, string note)
        {
            if (!TryCallerPlot(character, admin, out _, out var heart, out var territory, out var error)) return error;
            if (_runs.ContainsKey(territory)) return $"plot {territory} already has a run";
            if (LayoutFor(territory, false) is not { } layout) return $"plot {territory} has no layout";
            var run = new Run { Territory = territory, Heart = heart };
            _runs[territory] = run;
            foreach (var group in layout.Groups)
            {
                var entry = new RunGroup { Name = group.Name, Door = Hold(territory, heart, group) };
                run.Groups.Add(entry);
                foreach (var marker in group.Markers)
                {
                    var at = new float3(marker.X, marker.Y, marker.Z);
                    UnitSpawnService.EnqueueAt(at, territory, group.Unit, heart, UnitSpawnService.Containment.For(heart, at, marker.Contain),
                        group.Level, entry, $"ev{territory}:{group.Name}", run, group.Boss);
                }
            }
            Core.Log.LogInfo($"Uriel: run started plot={territory} groups={run.Groups.Count}");
            return $"run started on plot {territory}";
        }

        // The plot under the caller's character, with its castle heart.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryCallerPlot(Entity character, bool admin, out float3 position, out Entity heart, out int territory, out string error)
        {
            position = default;
            heart = Entity.Null;
            territory = -1;
            error = null;
            if (!admin) error = "only admins start dungeon events";
            else if (Core.Server is not { } world || !world.EntityManager.TryGetComponentData(character, out Translation at)) error = "no caller character";
            else if (!Core.ObjectSpawn.TryResolvePlot(position = at.Value, out heart, out territory)) error = "not on a dungeon plot";
            else if (!ObjectSpawnService.CastleClaimedAndAlive(heart)) error = $"plot {territory} has no living castle";
            return error == null;
        }

        // Ends the run: its queued spawns are dropped and doors still held are released (restored unless "complete").
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Record(Run run, string result)
        {
            if (!IsActive(run)) return;
            _runs.Remove(run.Territory);
            UnitSpawnService.Forget(run);
            foreach (var group in run.Groups)
                if (group.Door != null) Release(group.Door, result != "complete");
            Core.Log.LogInfo($"Uriel: run ended plot={run.Territory} result={result}");
        }

        // Closes the group's door; null when the group has none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HeldDoor Hold(int territory, Entity heart, Group group)
        {
            if (group?.Door is not { Length: 3 } at) return null;
            var door = new HeldDoor { Territory = territory, Position = new float3(at[0], at[1], at[2]) };
            door.WasOpen = closedDoors.Add((territory, door.Position));
            held.Add(door);
            Core.Log.LogInfo($"Uriel: door held plot={territory} group={group.Name} at={door.Position}");
            return door;
        }

        // Opens the door, or with restore puts back the state it had before Hold; false if already released.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Release(HeldDoor door, bool restore)
        {
            if (door == null || door.Released) return false;
            door.Released = true;
            held.Remove(door);
            bool open = !restore || door.WasOpen;
            if (open) closedDoors.Remove((door.Territory, door.Position));
            Core.Log.LogInfo($"Uriel: door released plot={door.Territory} at={door.Position} open={open}");
            return true;
        }

        // The periodic pass: a group is cleared when all its units died, which opens its door; all cleared completes the run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Monitor()
        {
            foreach (var run in _runs.Values.ToList())
            {
                if (!ObjectSpawnService.CastleClaimedAndAlive(run.Heart))
                {
                    Stop(run, "castle-lost");
                    continue;
                }
                foreach (var group in run.Groups)
                {
                    if (!group.Cleared && group.Queued == 0 && group.Units.TrueForAll(unit => unit.Dead)) group.Cleared = true;
                    if (group.Cleared && group.Door is { } door && (Release(door, false) || door.Released)) group.Door = null;
                }
                if (run.Groups.TrueForAll(group => group.Cleared)) Record(run, "complete");
            }
        }

        // Aborts the run: its living units are removed, then it is recorded with the reason.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop(Run run, string reason)
        {
            if (Core.Server is { } world)
                foreach (var unit in run.Groups.SelectMany(group => group.Units))
                    if (!unit.Dead && world.EntityManager.Exists(unit.Unit))
                        DestroyUtility.CreateDestroyEvent(world.EntityManager, unit.Unit, DestroyReason.Default, DestroyDebugReason.None);
            Record(run, reason ?? "stopped");
        }

        // The live layout of a plot (the same object the event file holds); create adds an empty one when missing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Layout LayoutFor(int territory, bool create)
        {
            string key = territory.ToString(CultureInfo.InvariantCulture);
            if (!_file.Layouts.TryGetValue(key, out var layout) && create) _file.Layouts[key] = layout = new Layout { Territory = territory };
            return layout;
        }

        // Writes the doors currently held (plot x y z was-open), one a line, beside the layout file.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveSync() =>
            File.WriteAllLines(Path.ChangeExtension(Core.LayoutPath, ".doors.txt"), held.Select(door =>
                string.Create(CultureInfo.InvariantCulture, $"{door.Territory} {door.Position.x} {door.Position.y} {door.Position.z} {door.WasOpen}")));
    }
}
