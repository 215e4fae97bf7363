/*
 * Finds a sequence prefab entity, plays it on a target and later flags the running instance for
 * destruction. Find first checks the source prefab's BuffSequence buffer, then falls back to a
 * graph-and-name search, returning Entity.Null when neither yields an entity with SequenceAsset.
 * Play spawns the sequence and writes the target into its entity blackboard registers. Stop takes
 * the entity that Play returned through its out parameter.
 */
using Il2CppInterop.Runtime;
using ProjectM;
using Stunlock.Core;
using Stunlock.Sequencer;
using Unity.Entities;
using Unity.Transforms;

namespace WolfDashMechanic;

internal static class TristanVisualSequence
{
    internal static Entity Find(World world, PrefabGUID source, string name, AssetGuid graph)
    {
        EntityManager manager = world.EntityManager;
        PrefabLookupMap prefabs = PrefabCollectionSystem.GetPrefabLookupMap(world);
        // The source prefab's own listed sequences are tried first. The first one whose prefab
        // entity has SequenceAsset wins, before any name search.
        if (prefabs.GuidToEntityMap.TryGetValue(source, out Entity owner) && manager.HasBuffer<BuffSequence>(owner))
            foreach (BuffSequence reference in manager.GetBuffer<BuffSequence>(owner, true))
                if (prefabs.GuidToEntityMap.TryGetValue(reference.SequenceGuid.ToPrefabGUID(), out Entity exact) && manager.HasComponent<SequenceAsset>(exact))
                    return exact;
        // For the fallback, both the graph guid and the exact, case-sensitive asset name must
        // match. The first match in the lookup's iteration order is returned.
        foreach (var pair in prefabs.AssetDataLookup)
            if (pair.Value.AssetGuid.Equals(graph) && pair.Value.AssetName.ToString() == name &&
                prefabs.GuidToEntityMap.TryGetValue(pair.Key, out Entity asset) && manager.HasComponent<SequenceAsset>(asset))
                return asset;
        return Entity.Null;
    }

    internal static void Play(EntityManager manager, Entity target, Entity prefab, Translation position, out Entity sequence)
    {
        // Without a Rotation component, default rotation is used.
        if (!manager.TryGetComponentData(target, out Rotation rotation)) rotation = default;
        sequence = SequenceUtility.PlaySequence(manager, target, prefab, position, rotation, target).Id;
        // On any failed check, sequence keeps the id from PlaySequence, even if that entity does
        // not exist.
        if (!manager.Exists(sequence) || !manager.TryGetComponentData(prefab, out SequenceInput template)
            || !template.SequenceInputBlob.IsCreated || !manager.HasBuffer<BlackboardElement>(sequence)) return;
        Blackboard board = new(manager.GetBuffer<BlackboardElement>(sequence));
        ref BlobArray<SequenceInputElement> inputs = ref template.SequenceInputBlob.Value.Inputs;
        for (int i = 0; i < inputs.Length; i++)
        {
            var input = inputs[i];
            // Only entity-typed inputs with one of these three names receive the target.
            if (input.Type == BlackboardRegisterType.Entity && input.Name.ToString() is "BuffTarget" or "Owner" or "Entity")
                board.WriteRegister(input.Index, target);
        }
    }

    internal static void Stop(EntityManager manager, Entity sequence)
    {
        // Only sequences that exist and carry SequenceInstance are flagged. Anything else is
        // ignored.
        if (manager.Exists(sequence) && manager.TryGetComponentData(sequence, out SequenceInstance instance))
        {
            instance.ShouldDestroy = true;
            manager.SetComponentData(sequence, instance);
        }
    }
}
