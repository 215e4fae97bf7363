// Stand-in for FMOD Studio and Stunlock.Fmod: an event table the host loads, instances that record their 3D position, start and release (no sound).
using System.Collections.Generic;

namespace FMOD
{
    public enum RESULT { OK, ERR_EVENT_NOTFOUND, ERR_INVALID_HANDLE }

    public partial struct GUID
    {
        public global::System.Guid Value;
        public static GUID Parse(string text) => new() { Value = global::System.Guid.Parse(text) };
        public override string ToString() => Value.ToString();
    }

    public partial struct ATTRIBUTES_3D
    {
        public UnityEngine.Vector3 position;
    }
}

namespace FMOD.Studio
{
    public partial class System
    {
        private readonly Dictionary<GUID, string> events = new();
        // Every instance made through this system, in order, for the host to inspect.
        public readonly List<EventInstance> Instances = new();

        // Host side: the loaded banks' events.
        public void LoadEvent(GUID id, string path) => events[id] = path;

        public RESULT getEventByID(GUID id, ref EventDescription description)
        {
            if (!events.TryGetValue(id, out var path)) return RESULT.ERR_EVENT_NOTFOUND;
            description = new EventDescription { owner = this, Id = id, Path = path };
            return RESULT.OK;
        }
    }

    public partial struct EventDescription
    {
        internal System owner;
        public GUID Id { get; internal set; }
        public string Path { get; internal set; }

        public RESULT createInstance(ref EventInstance instance)
        {
            if (owner is null) return RESULT.ERR_INVALID_HANDLE;
            instance = new EventInstance { state = new Playback { Id = Id, Path = Path } };
            owner.Instances.Add(instance);
            return RESULT.OK;
        }
    }

    public partial struct EventInstance
    {
        internal Playback state;
        public GUID Id => state.Id;
        public string Path => state.Path;
        public ATTRIBUTES_3D Attributes => state.Attributes;
        public bool Started => state.Started;
        public bool Released => state.Released;

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) => Act(p => p.Attributes = attributes);
        public RESULT start() => Act(p => p.Started = true);
        public RESULT release() => Act(p => p.Released = true);

        private RESULT Act(global::System.Action<Playback> act)
        {
            // A call after release always gets ERR_INVALID_HANDLE here. FMOD instead keeps a
            // released instance usable until it stops and is destroyed.
            if (state is null || state.Released) return RESULT.ERR_INVALID_HANDLE;
            act(state);
            return RESULT.OK;
        }
    }

    internal sealed partial class Playback
    {
        public GUID Id;
        public string Path;
        public ATTRIBUTES_3D Attributes;
        public bool Started, Released;
    }
}

namespace Stunlock.Fmod
{
    public partial class StudioManager
    {
        // Host side: set once the banks are loaded.
        public bool IsInitialized { get; set; }
        public FMOD.Studio.System StudioSystem { get; set; } = new();
    }

    public static partial class RuntimeUtils
    {
        public static FMOD.ATTRIBUTES_3D To3DAttributes(UnityEngine.Vector3 position) => new() { position = position };
    }
}
