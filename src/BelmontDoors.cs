/*
 * Finds doors tied to a given castle heart near a given height that sit on the arena's edge, and
 * holds each one through an event service in another loaded assembly, reached by reflection. Hold
 * resolves that service and its methods, keeps the hook each hold returns, then saves. Release
 * hands the hooks back and saves again, so it relies on Hold having run first.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using ProjectM;
using ProjectM.CastleBuilding;

namespace WolfDashMechanic;

sealed class BelmontDoors
{
    readonly System.Collections.Generic.List<object> held = new();
    object service;
    MethodInfo release;
    MethodInfo save;

    internal int Hold(EntityManager manager, Entity heart,
                      float height, Func<float3, bool> inArena)
    {
        var assembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(),
            a => a.GetName().Name == "Uriel");
        // The service and the release and save methods are kept in fields because Release calls
        // them later.
        service = assembly?.GetType("Uriel.Core")?.GetProperty("Events")?.GetValue(null);
        var serviceType = service?.GetType(); var group = serviceType is null ? null : AccessTools.Inner(serviceType, "Group");
        var doorType = serviceType is null ? null : AccessTools.Inner(serviceType, "HeldDoor");
        var hold = group is null ? null : AccessTools.DeclaredMethod(serviceType, "Hold", new[] { typeof(int), typeof(Entity), group });
        release = doorType is null ? null : AccessTools.DeclaredMethod(serviceType, "Release", new[] { doorType, typeof(bool) });
        save = serviceType?.GetMethod("SaveSync");
        var nameProp = group?.GetProperty("Name"); var doorProp = group?.GetProperty("Door");
        // If any needed member is missing, this throws before any door is touched.
        if (hold is null || release is null || save is null || nameProp is null || doorProp is null) throw new InvalidOperationException("API de portões do Uriel indisponível para Belmont.");

        // IncludeDisabled also matches disabled door entities; doors whose Interactable is
        // disabled are filtered out in the loop instead.
        var query = manager.CreateEntityQuery(new EntityQueryDesc
        {
            Options = EntityQueryOptions.IncludeDisabled,
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<Door>(),
                ComponentType.ReadOnly<CastleHeartConnection>(), ComponentType.ReadOnly<Interactable>(),
                ComponentType.ReadOnly<Translation>()
            }
        });

        try
        {
            var entities = query.ToEntityArray(Unity.Collections.Allocator.Temp);
            try
            {
                foreach (var entity in entities)
                {
                    var position = manager.GetComponentData<Translation>(entity).Value;
                    // Keeps only doors within 1.5 units of height; for example, a height of 10
                    // accepts y from 8.5 to 11.5.
                    if (math.abs(position.y - height) > 1.5f) continue;
                    var connection = manager.GetComponentData<CastleHeartConnection>(entity);
                    if (connection.CastleHeartEntity.GetEntityOnServer() != heart
                        || manager.GetComponentData<Interactable>(entity).Disabled || !IsEntrance(position, inArena)) continue;
                    var doorGroup = Activator.CreateInstance(group, true);
                    nameProp.SetValue(doorGroup, "belmont-fase-90"); doorProp.SetValue(doorGroup, new[] { position.x, position.y, position.z });
                    var hook = hold.Invoke(service, new object[] { BelmontEncounter.Territory, heart, doorGroup });
                    // Null hooks are not stored. Held is never cleared here, so the count returned
                    // includes hooks from earlier calls.
                    if (hook != null) held.Add(hook);
                }
            }
            finally { entities.Dispose(); }
            if (held.Count > 0) save.Invoke(service, null);
            return held.Count;
        }
        finally { query.Dispose(); }
    }

    static bool IsEntrance(float3 point, Func<float3, bool> inArena)
    {
        var x = new float3(0.9f, 0, 0); var z = new float3(0, 0, 0.9f);
        // A door counts as an entrance when the two points 0.9 units to either side of it on x or
        // z fall on opposite sides of the arena test.
        return inArena(point + x) != inArena(point - x) || inArena(point + z) != inArena(point - z);
    }

    internal void Release()
    {
        if (held.Count == 0) return;
        // Entries are taken from the end, so removing them never shifts the ones still waiting.
        while (held.Count > 0) { int index = held.Count - 1; release.Invoke(service, new[] { held[index], true }); held.RemoveAt(index); }
        if (save != null) save.Invoke(service, null);
    }
}
