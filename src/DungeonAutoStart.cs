/*
 * Binds by reflection to the Uriel assembly's event service and object spawner, and installs
 * Harmony hooks only when every needed member resolves. Observe throttles work to one Tick per
 * second and clears the schedule when a new server world appears. Tick walks the fixed plots and
 * fills the starting fields for one plot, then calls StartRun with a null caller. During that
 * call, the TryCallerPlot prefix reads those fields to hand back the chosen plot and heart. The
 * Record postfix then reschedules the plot or stops it, based on the run's outcome.
 */
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Unity.Entities;
using Unity.Mathematics;

namespace WolfDashMechanic;

// Starts runs on the fixed dungeon plots through the Uriel event service whenever a plot with a
// claimed, living castle has no active run, and schedules a restart after each completed run.
internal sealed class DungeonAutoStart
{
    /// <summary>
    /// Territory numbers matched against the keys of the service's _runs dictionary and against
    /// each run's Territory field.
    /// </summary>
    private static readonly int[] Plots = { 11, 86, 107 };
    /// <summary>
    /// Stopwatch timestamp before which a plot is not tried; a missing key reads as 0, so the plot
    /// is eligible at once, and long.MaxValue disables it.
    /// </summary>
    private readonly Dictionary<int, long> due = new();
    private readonly ManualLogSource log;
    private readonly int restartMinutes;
    private readonly PropertyInfo ready;
    private readonly PropertyInfo events;
    private readonly PropertyInfo objectSpawn;
    private readonly FieldInfo runs;
    private readonly FieldInfo runTerritory;
    private readonly MethodInfo start;
    private readonly MethodInfo findHeart;
    private readonly MethodInfo castleAlive;
    /// <summary>
    /// Bound instance read by the static hooks; while it is null, Observe, the prefix and the
    /// postfix do nothing.
    /// </summary>
    private static DungeonAutoStart current;
    /// <summary>
    /// SequenceNumber of the last server world seen; a different value means a new world.
    /// </summary>
    private ulong? worldSequence;
    private long nextCheck;
    /// <summary>
    /// Set only for the length of one StartRun call in Tick; the prefix compares the service by
    /// reference, so lookups outside that call pass through.
    /// </summary>
    private object startingService;
    private int startingPlot;
    private Entity startingHeart;

    public DungeonAutoStart(
        ManualLogSource log, int restartMinutes, PropertyInfo ready, PropertyInfo events, PropertyInfo objectSpawn,
        FieldInfo runs, FieldInfo runTerritory, MethodInfo start, MethodInfo findHeart, MethodInfo castleAlive)
    {
        this.log = log;
        this.restartMinutes = restartMinutes;
        this.ready = ready;
        this.events = events;
        this.objectSpawn = objectSpawn;
        this.runs = runs;
        this.runTerritory = runTerritory;
        this.start = start;
        this.findHeart = findHeart;
        this.castleAlive = castleAlive;
    }

    internal static void Patch(Harmony harmony, ManualLogSource log, int restartMinutes)
    {
        // Matched by simple assembly name; if it is not loaded, every lookup below yields null
        // through the ?. chain and the check rejects it.
        Assembly uriel = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name == "Uriel");
        Type core = uriel?.GetType("Uriel.Core");
        PropertyInfo events = core?.GetProperty("Events");
        PropertyInfo objectSpawn = core?.GetProperty("ObjectSpawn");
        PropertyInfo ready = core?.GetProperty("IsReady");
        Type service = events?.PropertyType;
        Type run = service == null ? null : AccessTools.Inner(service, "Run");
        MethodInfo start = service == null ? null : AccessTools.DeclaredMethod(service, "StartRun", new[] { typeof(Entity), typeof(bool), typeof(string), typeof(string) });
        // The exact signature keeps the prefix's positional __2 to __5 ref parameters aligned with
        // the position, heart, plot and string outputs.
        MethodInfo resolve = service == null ? null : AccessTools.DeclaredMethod(service, "TryCallerPlot", new[] { typeof(Entity), typeof(bool), typeof(float3).MakeByRefType(), typeof(Entity).MakeByRefType(), typeof(int).MakeByRefType(), typeof(string).MakeByRefType() });
        MethodInfo record = service == null ? null : AccessTools.DeclaredMethod(service, "Record");
        FieldInfo runs = service == null ? null : AccessTools.Field(service, "_runs");
        FieldInfo territory = run?.GetField("Territory");
        MethodInfo findHeart = objectSpawn == null ? null : AccessTools.DeclaredMethod(objectSpawn.PropertyType, "GetHeartForTerritory", new[] { typeof(int) });
        MethodInfo castleAlive = objectSpawn == null ? null : AccessTools.DeclaredMethod(objectSpawn.PropertyType, "CastleClaimedAndAlive", new[] { typeof(Entity) });
        // Any missing member or wrong type leaves no hook installed and no instance bound.
        if (ready?.PropertyType != typeof(bool) || events == null || objectSpawn == null ||
            territory?.FieldType != typeof(int) || runs == null || start == null || resolve == null || record == null ||
            findHeart == null || castleAlive == null)
        {
            log.LogWarning("DG_AUTO: integração de eventos do Uriel indisponível.");
            return;
        }
        // Installed as a prefix; returning false from it skips the original lookup.
        harmony.Patch(resolve, new HarmonyMethod(typeof(DungeonAutoStart), nameof(ResolveScheduledPlot)));
        harmony.Patch(record, postfix: new HarmonyMethod(typeof(DungeonAutoStart), nameof(AfterRecord)));
        current = new DungeonAutoStart(log, restartMinutes, ready, events, objectSpawn, runs, territory, start, findHeart, castleAlive);
    }

    internal static void Unbind() => current = null;

    // Checks at most once per second on the server world; a new world clears the schedule.
    internal static void Observe(World world)
    {
        DungeonAutoStart autoStart = current;
        if (autoStart == null || !world.IsCreated || world.Name != "Server") return;
        long now = Stopwatch.GetTimestamp();
        if (autoStart.worldSequence != world.SequenceNumber)
        {
            autoStart.worldSequence = world.SequenceNumber;
            autoStart.due.Clear();
            // Setting nextCheck to now lets the first check in a new world run at once.
            autoStart.nextCheck = now;
        }
        if (now < autoStart.nextCheck) return;
        // Stopwatch.Frequency is ticks per second, so the next check comes one second later.
        autoStart.nextCheck = now + Stopwatch.Frequency;
        autoStart.Tick(world, now);
    }

    private void Tick(World world, long now)
    {
        ServerBootstrapSystem bootstrap = world.GetExistingSystemManaged<ServerBootstrapSystem>();
        // Quietly waits until the server is initialized, Uriel reports ready and _runs is a
        // dictionary keyed by plot.
        if (bootstrap is not { ServerIsInitialized: true } ||
            ready.GetValue(null) is not true ||
            events.GetValue(null) is not { } service ||
            objectSpawn.GetValue(null) is not { } spawn ||
            runs.GetValue(service) is not IDictionary activeRuns) return;

        foreach (int plot in Plots)
        {
            if (activeRuns.Contains(plot) || now < due.GetValueOrDefault(plot)) continue;
            // The 30-second retry is set before trying, so a missing heart, a dead castle, a
            // failed start or an exception all retry after 30 seconds; a finished run overwrites
            // it in RecordCompletion.
            due[plot] = now + Stopwatch.Frequency * 30;
            try
            {
                // castleAlive is invoked with a null target, as a static method.
                if (findHeart.Invoke(spawn, new object[] { plot }) is not Entity heart || heart == Entity.Null ||
                    castleAlive.Invoke(null, new object[] { heart }) is not true) continue;
                startingService = service;
                startingPlot = plot;
                startingHeart = heart;
                // A null caller and true match the prefix's guard, so the plot lookup inside
                // StartRun resolves to this plot and heart.
                object result = start.Invoke(service, new object[] { Entity.Null, true, null, null });
                // Success is judged by the plot appearing in the active runs, not by the return
                // value, which is only logged on failure.
                if (activeRuns.Contains(plot)) log.LogInfo($"DG_AUTO_INICIADA plot={plot}");
                else log.LogWarning($"DG_AUTO plot={plot}: {result}");
            }
            catch (Exception ex)
            {
                log.LogWarning($"DG_AUTO plot={plot}: {ex.GetBaseException().Message}");
            }
            finally
            {
                // Cleared in finally so that later lookups are not redirected after an exception;
                // the prefix checks the heart, so startingPlot may stay stale.
                startingService = null;
                startingHeart = Entity.Null;
            }
        }
    }

    // While an automatic start is running, answer the caller plot lookup with the scheduled plot and its heart.
    private static bool ResolveScheduledPlot(
        object __instance, Entity __0, bool __1, ref float3 __2, ref Entity __3, ref int __4,
        ref string __5, ref bool __result)
    {
        DungeonAutoStart autoStart = current;
        // Any mismatch returns true so the original lookup runs unchanged.
        if (autoStart == null || !ReferenceEquals(autoStart.startingService, __instance) ||
            __0 != Entity.Null || !__1 || autoStart.startingHeart == Entity.Null) return true;
        __2 = new float3();
        __3 = autoStart.startingHeart;
        __4 = autoStart.startingPlot;
        __5 = null;
        __result = true;
        return false;
    }

    private static void AfterRecord(object __0, string __1)
    {
        // Record's first two arguments are taken as the run and its result text.
        current?.RecordCompletion(__0, __1);
    }

    private void RecordCompletion(object run, string result)
    {
        // Runs on plots outside the fixed list are ignored.
        if (runTerritory.GetValue(run) is not int plot || Array.IndexOf(Plots, plot) < 0) return;
        if (result == "complete")
        {
            // With restartMinutes at 10, due becomes now plus 600 seconds of ticks.
            due[plot] = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 60 * restartMinutes;
            log.LogInfo($"DG_AUTO_REINICIO plot={plot} minutos={restartMinutes}");
        }
        else due[plot] = long.MaxValue; // any other outcome stops automatic restarts for the plot
    }
}
