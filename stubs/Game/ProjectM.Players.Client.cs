// Stand-in for the game client's ProjectM.UI parts used by the weapon-slot panel: ability bar and spellbook entries, chat sending (not the real game).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;

namespace ProjectM.UI
{
    public partial class AbilityBarEntry
    {
        public partial struct Data
        {
            public PrefabGUID AbilityId;
            public UnityEngine.Sprite Icon;
        }
    }

    // The native ability bar: Entries are the bound slots, filled by the host's UI (nothing is rendered).
    public partial class AbilityBarParentBinderSystem : SystemBase
    {
        public List<AbilityBarEntry.Data> Entries = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate() { }
    }

    // The spellbook menu: one list of entries per spell school, filled by the host's UI.
    public partial class SpellbookMenuMapperSystem : SystemBase
    {
        public partial class Entry { public AbilityBarEntry.Data AbilityData; }

        public List<List<Entry>> _AbilityDatas = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshSpellSchool() { }
    }

    public static partial class ChatHelper
    {
        // Queues the line as an outgoing chat event in the client world; the host carries it to the server.
        public static void SendChatMessageOfType(EntityManager manager, string text, ChatMessageType type, NetworkId target) =>
            manager.AddComponentData(manager.CreateEntity(), new ChatMessageEvent { MessageType = type, MessageText = new(text) });
    }
}
