// Stand-in for the game client's ability key input and the engine's held keys (not the real game or engine).
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace UnityEngine
{
    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> held = new();
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }

    public static partial class EngineHost
    {
        // A key stays down from HoldKey until ReleaseKey.
        public static void HoldKey(KeyCode key) => Input.held.Add(key);
        public static void ReleaseKey(KeyCode key) => Input.held.Remove(key);
    }
}

namespace ProjectM
{
    public partial struct EntityInput { public ButtonInputAction Buttons; }

    public partial class AbilityInputSystem
    {
        // The held ability keys become the local character's input buttons: Q and E are the two weapon skills.
        void ReadAbilityKeys()
        {
            var buttons = (Input.GetKey(KeyCode.Q) ? ButtonInputAction.AbilityGroup2 : ButtonInputAction.None)
                | (Input.GetKey(KeyCode.E) ? ButtonInputAction.AbilityGroup3 : ButtonInputAction.None);
            var manager = EntityManager;
            using var query = manager.CreateEntityQuery(ComponentType.ReadOnly<LocalCharacter>(), ComponentType.ReadWrite<EntityInput>());
            foreach (var character in query.ToEntityArray(Allocator.Temp))
            {
                var input = manager.GetComponentData<EntityInput>(character);
                input.Buttons = buttons;
                manager.SetComponentData(character, input);
            }
        }
    }
}
