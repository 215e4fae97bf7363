/*
 * Keeps the final castle-event door of one territory shut until all seven required groups are
 * defeated. It does this by patching a service in the Uriel assembly with Harmony and reaching its
 * members through reflection. Patch resolves the service's nested types and members, stores them
 * in one shared instance, and hooks run start, door holding, door release, event recording,
 * monitoring and stopping. When Hold returns a held door for the final group, that door is stored,
 * and Release calls on it with a false second argument are skipped. Register and Observe record
 * which spawned units belong to required groups and which have died. Finish clears that state and
 * calls the real Release, either when the run's counts match or when the event completes or stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace WolfDashMechanic
{
    /// <summary>
    /// At most one gate is in use at a time, held in current. Every static hook reads current and
    /// does nothing while it is null, so Unbind disables all hooks without removing the patches.
    /// </summary>
    internal sealed class SacredFinalGate
    {
        private readonly ManualLogSource log;
        /// <summary>
        /// Territory whose final door this gate controls; hooks compare run and Hold arguments
        /// against it, and Register builds its tag prefix from it.
        /// </summary>
        private readonly int territory;
        /// <summary>
        /// Reflected Release method of the service; Finish invokes it directly with the stored
        /// door.
        /// </summary>
        private readonly MethodInfo release;
        private readonly PropertyInfo layoutGroupName;
        private readonly PropertyInfo heldWasOpen;
        private readonly FieldInfo runTerritory, runGroups;
        private readonly FieldInfo groupName, groupCount, groupCleared, groupDoor;
        private readonly FieldInfo activeRuns;
        private readonly MethodInfo callerPlot, layoutFor;
        private readonly MethodInfo floorAt;
        private readonly PropertyInfo floorRoom;
        /// <summary>
        /// Held-door object returned by Hold for the final group, or null when none is held. Most
        /// hooks return early while it is null, while BeforeStart returns early while it is set.
        /// </summary>
        private object door;
        /// <summary>
        /// Spawned units of required groups mapped to their group name, filled by Register; TryAdd
        /// keeps the first group a unit was registered under.
        /// </summary>
        private readonly Dictionary<Entity, string> tracked = new();
        /// <summary>
        /// Tracked units seen dead by Observe. Entries stay until the whole set is cleared, so a
        /// unit still counts as defeated after its entity is gone.
        /// </summary>
        private readonly HashSet<Entity> defeated = new();

        private SacredFinalGate(ManualLogSource log, int territory,
            MethodInfo release, PropertyInfo layoutGroupName, PropertyInfo heldWasOpen,
            FieldInfo runTerritory, FieldInfo runGroups,
            FieldInfo groupName, FieldInfo groupCount, FieldInfo groupCleared, FieldInfo groupDoor,
            FieldInfo activeRuns,
            MethodInfo callerPlot, MethodInfo layoutFor, MethodInfo floorAt, PropertyInfo floorRoom)
        {
            this.log = log;
            this.territory = territory;
            this.release = release;
            this.layoutGroupName = layoutGroupName;
            this.heldWasOpen = heldWasOpen;
            this.runTerritory = runTerritory;
            this.runGroups = runGroups;
            this.groupName = groupName;
            this.groupCount = groupCount;
            this.groupCleared = groupCleared;
            this.groupDoor = groupDoor;
            this.activeRuns = activeRuns;
            this.callerPlot = callerPlot;
            this.layoutFor = layoutFor;
            this.floorAt = floorAt;
            this.floorRoom = floorRoom;
        }

        internal static void Patch(Harmony harmony, ManualLogSource log, int territory)
        {
            // If the Uriel assembly or the service type is absent, patching is skipped silently.
            var assembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "Uriel");
            var serviceType = assembly?.GetType("Uriel.Services.CastleEventService");
            if (serviceType == null) return;

            var groupType = AccessTools.Inner(serviceType, "Group");
            var heldType = AccessTools.Inner(serviceType, "HeldDoor");
            var runType = AccessTools.Inner(serviceType, "Run");
            var runGroupType = AccessTools.Inner(serviceType, "RunGroup");
            var hold = AccessTools.DeclaredMethod(serviceType, "Hold");
            // Resolved by exact signature, so it only matches the overload taking a held door and
            // a bool, and only when HeldDoor was found.
            var releaseMethod = heldType == null ? null : AccessTools.DeclaredMethod(serviceType, "Release", new[] { heldType, typeof(bool) });
            var record = AccessTools.DeclaredMethod(serviceType, "Record");
            var monitor = AccessTools.DeclaredMethod(serviceType, "Monitor");
            var stop = AccessTools.DeclaredMethod(serviceType, "Stop");
            var layoutGroupName = groupType?.GetProperty("Name");
            var wasOpen = heldType?.GetProperty("WasOpen");
            var runTerritory = runType?.GetField("Territory");
            var runGroups = runType?.GetField("Groups");
            var groupName = runGroupType?.GetField("Name");
            var groupCount = runGroupType?.GetField("Spawned");
            var groupCleared = runGroupType?.GetField("Cleared");
            var groupDoor = runGroupType?.GetField("Door");
            var activeRuns = AccessTools.Field(serviceType, "_runs");
            var startRun = AccessTools.DeclaredMethod(serviceType, "StartRun");
            var callerPlot = AccessTools.DeclaredMethod(serviceType, "TryCallerPlot");
            var layoutFor = AccessTools.DeclaredMethod(serviceType, "LayoutFor");
            var floorType = assembly?.GetType("Uriel.Services.CastleFloorIndex");
            var floorAt = floorType?.GetMethod("TryFloorAt");
            // Floor is a non-public nested type, hence BindingFlags.NonPublic; Room is read from
            // the out value of TryFloorAt.
            var floorRoom = floorType?.GetNestedType("Floor", BindingFlags.NonPublic)?.GetProperty("Room");
            // Any one of these nineteen members missing throws before anything is patched, so no
            // hook is installed against a partial API.
            if (hold == null || releaseMethod == null || record == null || monitor == null || stop == null ||
                layoutGroupName == null || wasOpen == null || runTerritory == null || runGroups == null ||
                groupName == null || groupCount == null || groupCleared == null || groupDoor == null ||
                activeRuns == null || startRun == null || callerPlot == null || layoutFor == null || floorAt == null || floorRoom == null)
                throw new InvalidOperationException("A API de portões do Uriel mudou.");

            // current is set before the patches go in, so a hook that fires right away already
            // finds the gate.
            current = new SacredFinalGate(log, territory, releaseMethod, layoutGroupName,
                wasOpen, runTerritory, runGroups, groupName, groupCount, groupCleared, groupDoor,
                activeRuns, callerPlot, layoutFor, floorAt, floorRoom);
            harmony.Patch(startRun, prefix: Hook(nameof(BeforeStart)));
            harmony.Patch(hold, postfix: Hook(nameof(AfterHold)));
            harmony.Patch(releaseMethod, prefix: Hook(nameof(BeforeRelease)));
            harmony.Patch(record, prefix: Hook(nameof(BeforeRecord)));
            harmony.Patch(monitor, postfix: Hook(nameof(AfterMonitor)));
            harmony.Patch(stop, prefix: Hook(nameof(BeforeStop)));
        }

        private static HarmonyMethod Hook(string method) => new(typeof(SacredFinalGate), method);
        internal static void Unbind()
        {
            current = null;
        }
        /// <summary>
        /// Harmony passes StartRun's first two arguments by position as __0 and __1. Failures are
        /// logged and swallowed, so the original StartRun still runs.
        /// </summary>
        private static void BeforeStart(object __instance, Entity __0, bool __1)
        {
            var gate = current;
            if (gate == null || gate.door != null) return;
            try { gate.KeepPatrolAtEntrance(__instance, __0, __1); }
            catch (Exception e) { gate.log.LogWarning($"Não foi possível ajustar a contenção da Patrulha Sagrada: {e.Message}"); }
        }
        private void KeepPatrolAtEntrance(object service, Entity character, bool admin)
        {
            // TryCallerPlot takes two inputs and four out slots. Markers are adjusted only when it
            // returns true, slot 4 holds this territory, slot 3 holds an Entity, and the
            // active-runs dictionary has no entry for that territory yet, which means before a run
            // starts there.
            var arguments = new object[] { character, admin, null, null, null, null };
            if (callerPlot.Invoke(service, arguments) is not bool ok || !ok || arguments[4] is not int starting ||
                starting != territory || arguments[3] is not Entity heart ||
                activeRuns.GetValue(service) is not IDictionary runs || runs.Contains(starting)) return;
            // The layout returned here is edited in place; LayoutFor receives false as its second
            // argument.
            var layout = layoutFor.Invoke(service, new object[] { starting, false });
            CorrectPatrolMarkers(layout, heart);
        }
        /// <summary>
        /// Walks only the group named Required[0]. It rewrites each marker whose Contain is room
        /// but whose position does not resolve, through TryFloorAt with the heart entity, to a
        /// floor with a non-null Room.
        /// </summary>
        private void CorrectPatrolMarkers(object layout, Entity heart)
        {
            if (layout?.GetType().GetProperty("Groups")?.GetValue(layout) is not IEnumerable groups) return;
            foreach (var group in groups)
            {
                if (!string.Equals(layoutGroupName.GetValue(group) as string, Required[0], StringComparison.OrdinalIgnoreCase) ||
                    group.GetType().GetProperty("Markers")?.GetValue(group) is not IEnumerable markers) continue;
                foreach (var marker in markers)
                {
                    var type = marker.GetType();
                    var contain = type.GetProperty("Contain");
                    if (!string.Equals(contain?.GetValue(marker) as string, "room", StringComparison.OrdinalIgnoreCase)) continue;
                    // X, Y and Z are unboxed directly as float, so any other property type throws
                    // here; BeforeStart catches and logs that.
                    var point = new float3((float)type.GetProperty("X").GetValue(marker),
                        (float)type.GetProperty("Y").GetValue(marker), (float)type.GetProperty("Z").GetValue(marker));
                    var floorArguments = new object[] { heart, point, null };
                    // TryFloorAt is static, so it is invoked with a null target, and it writes its
                    // floor into the third slot. The marker keeps room only when the call returns
                    // true and that floor's Room is a real entity.
                    if (floorAt.Invoke(null, floorArguments) is bool inside && inside &&
                        floorRoom.GetValue(floorArguments[2]) is Entity room && room != Entity.Null) continue;
                    // Markers that cannot be placed in a room get the containment value storey,12
                    // instead.
                    contain.SetValue(marker, "storey,12");
                    log.LogInfo($"PATRULHA_CONTENCAO terreno={territory} marcador={type.GetProperty("Id").GetValue(marker)} contenção=andar,12m");
                }
            }
        }
        /// <summary>
        /// Only while a door is held, and only for tags of the form
        /// ev&lt;territory&gt;:&lt;group&gt; naming a Required group. For territory 7,
        /// ev7:inquisidores stores the unit under inquisidores, while ev70:inquisidores or
        /// ev7:other are ignored.
        /// </summary>
        internal static void Register(Entity unit, string tag)
        {
            var gate = current;
            if (gate == null || gate.door == null) return;
            var prefix = $"ev{gate.territory}:";
            if (!tag.StartsWith(prefix, StringComparison.Ordinal)) return;
            var group = tag[prefix.Length..];
            if (Array.IndexOf(Required, group) >= 0) gate.tracked.TryAdd(unit, group);
        }
        /// <summary>
        /// Polls the server world only. A unit is marked defeated when it has a Dead component or
        /// its Health reports dead. Units already defeated or no longer existing are skipped, so a
        /// unit destroyed before being seen dead is never counted.
        /// </summary>
        internal static void Observe(World world)
        {
            var gate = current;
            if (gate == null || gate.door == null || world?.Name != "Server" || !world.IsCreated) return;
            var manager = world.EntityManager;
            foreach (var unit in gate.tracked.Keys)
            {
                if (gate.defeated.Contains(unit) || !manager.Exists(unit)) continue;
                if (manager.HasComponent<ProjectM.Dead>(unit) ||
                    (manager.TryGetComponentData<ProjectM.Health>(unit, out var health) && health.IsDead)) gate.defeated.Add(unit);
            }
        }
        /// <summary>
        /// Postfix on Hold, where __0 is the territory, __2 the layout group and __result the held
        /// door. Only the final group's door is captured; tracking from any earlier door is reset,
        /// and WasOpen is set to false on the held object.
        /// </summary>
        private static void AfterHold(int __0, object __2, object __result)
        {
            var gate = current;
            if (gate == null || __0 != gate.territory || __result == null ||
                !string.Equals(gate.layoutGroupName.GetValue(__2) as string, FinalGroup, StringComparison.OrdinalIgnoreCase)) return;
            gate.tracked.Clear();
            gate.defeated.Clear();
            gate.heldWasOpen.SetValue(__result, false);
            gate.door = __result;
            gate.log.LogInfo($"PORTAO_FINAL_TRANCADO terreno={gate.territory} grupos={Required.Length}");
        }
        /// <summary>
        /// Prefix on Release. A call with true as its second argument, or for any other door, runs
        /// normally. A false-argument release of the stored door is skipped and reports false, so
        /// the door stays held until Finish clears door and then invokes Release itself.
        /// </summary>
        private static bool BeforeRelease(object __0, bool __1, ref bool __result)
        {
            if (__1 || current?.door != __0) return true;
            __result = false;
            return false;
        }
        /// <summary>
        /// Prefix on Record. When this territory's run records complete, the door is finished.
        /// completed is true only if AllDefeated passes, so an incomplete run releases with true as
        /// the second argument.
        /// </summary>
        private static void BeforeRecord(object __instance, object __0, string __1)
        {
            if (__1 != "complete") return;
            var gate = current;
            if (gate != null && gate.door != null && gate.runTerritory.GetValue(__0) is int territory && territory == gate.territory)
                gate.Finish(__instance, gate.AllDefeated(__0), false);
        }
        /// <summary>
        /// Postfix on every Monitor call; it opens the door as soon as the active run meets the
        /// counts, without waiting for completion.
        /// </summary>
        private static void AfterMonitor(object __instance)
        {
            var gate = current;
            if (gate != null && gate.door != null && gate.CanOpenActiveRun(__instance)) gate.Finish(__instance, true, false);
        }

        private bool CanOpenActiveRun(object service)
        {
            // Indexes the active-runs dictionary with the boxed territory; a null entry means no
            // active run and gives false.
            if (activeRuns.GetValue(service) is IDictionary runs && runs[territory] is { } active)
                return AllDefeated(active);
            return false;
        }
        /// <summary>
        /// Prefix on Stop for this territory's run. Any run group still pointing at the held door
        /// has its Door cleared before Stop runs, then Finish releases the door with true as the
        /// second argument.
        /// </summary>
        private static void BeforeStop(object __instance, object __0)
        {
            var gate = current;
            if (gate == null || gate.door == null || gate.runTerritory.GetValue(__0) is not int territory || territory != gate.territory) return;
            if (gate.runGroups.GetValue(__0) is IEnumerable groups)
                foreach (var group in groups)
                    if (gate.groupDoor.GetValue(group) == gate.door) gate.groupDoor.SetValue(group, null);
            gate.Finish(__instance, false, true);
        }
        /// <summary>
        /// Each Required name needs a run group marked Cleared with a positive Spawned count, and
        /// exactly that many tracked units of that group seen defeated. Example: if inquisidores
        /// spawned 3 and Observe saw 3 of its registered units die, that name passes; 2 or 4 fails
        /// the whole check.
        /// </summary>
        private bool AllDefeated(object run)
        {
            if (runGroups.GetValue(run) is not IEnumerable groups) return false;
            // Names match case-insensitively here; a later cleared group with the same name
            // overwrites the earlier count.
            var clear = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in groups)
                if (groupName.GetValue(item) is string name && groupCount.GetValue(item) is int expected &&
                    groupCleared.GetValue(item) is true) clear[name] = expected;
            foreach (var name in Required)
            {
                if (!clear.TryGetValue(name, out var expected) || expected <= 0) return false;
                var observed = 0;
                // The == comparison matches because Register stores only strings equal to the
                // Required entries.
                foreach (var (unit, group) in tracked)
                    if (group == name && defeated.Contains(unit)) observed++;
                if (observed != expected) return false;
            }
            return true;
        }
        /// <summary>
        /// door is cleared before Release is invoked, so BeforeRelease no longer recognises the
        /// door and lets the original run. The second argument is !completed: true for incomplete
        /// or stopped runs, false when all groups were defeated.
        /// </summary>
        private void Finish(object service, bool completed, bool stopped)
        {
            var held = door;
            door = null;
            tracked.Clear();
            defeated.Clear();
            var released = release.Invoke(service, new[] { held, !completed });
            // liberado is true only when Release returned a boxed true.
            log.LogInfo($"PORTAO_FINAL terreno={territory} resultado={(completed ? "sete_grupos_derrotados" : stopped ? "evento_encerrado" : "incompleto")} liberado={released is true}");
        }

        /// <summary>
        /// Group whose held door the gate captures; it is also the last Required name.
        /// </summary>
        internal const string FinalGroup = "guarda_real";
        /// <summary>
        /// Shared gate used by every static hook; null before Patch and after Unbind.
        /// </summary>
        private static SacredFinalGate current;
        /// <summary>
        /// Seven names that must all be cleared and fully defeated; Required[0] is the patrol group
        /// whose markers BeforeStart adjusts.
        /// </summary>
        internal static readonly string[] Required =
        {
            "patrulha_sagrada", "guardioes_do_castelo", "ordem_religiosa",
            "inquisidores", "cruzados_sagrados", "conselho_da_luz", "guarda_real"
        };
    }
}
