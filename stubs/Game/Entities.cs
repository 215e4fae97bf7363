// Stand-in for the engine's Unity.Entities: in-memory entity store, queries, buffers, command buffers, worlds and systems (not the real engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Core;

namespace Unity.Core
{
    public partial struct TimeData
    {
        public double ElapsedTime;
        public float DeltaTime;
        public TimeData(double elapsedTime, float deltaTime) { ElapsedTime = elapsedTime; DeltaTime = deltaTime; }
    }
}

namespace Unity.Entities
{
    public partial struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static readonly Entity Null = default;
        public Entity(int index, int version) { Index = index; Version = version; }
        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Index, Version);
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => this == Null ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    // Markers for component and buffer element types (CreateEntity makes an empty buffer for an IBufferElementData type).
    public interface IComponentData { }
    public interface IBufferElementData { }

    // Tags the engine's queries know about: left out unless the query's options include them.
    public partial struct Prefab : IComponentData { }
    public partial struct Disabled : IComponentData { }
    public partial struct SpawnTag : IComponentData { }

    public partial struct ComponentType
    {
        public enum AccessMode { ReadWrite, ReadOnly }
        public Type Type;
        public AccessMode AccessModeType;
        public static ComponentType ReadOnly<T>() => new() { Type = typeof(T), AccessModeType = AccessMode.ReadOnly };
        public static ComponentType ReadWrite<T>() => new() { Type = typeof(T), AccessModeType = AccessMode.ReadWrite };
    }

    [Flags]
    public enum EntityQueryOptions
    {
        Default = 0,
        IncludePrefab = 1,
        IncludeDisabledEntities = 2,
        IncludeDisabled = IncludeDisabledEntities,
        IncludeMetaChunks = 4,
        IncludeSpawnTag = 8,
    }

    public partial class EntityQueryDesc
    {
        public ComponentType[] All = Array.Empty<ComponentType>();
        public ComponentType[] Any = Array.Empty<ComponentType>();
        public ComponentType[] None = Array.Empty<ComponentType>();
        public EntityQueryOptions Options;

        internal bool Matches(Dictionary<Type, object> c)
        {
            foreach (var t in All ?? Array.Empty<ComponentType>()) if (!c.ContainsKey(t.Type)) return false;
            foreach (var t in None ?? Array.Empty<ComponentType>()) if (c.ContainsKey(t.Type)) return false;
            if (Any is { Length: > 0 } && !Any.Any(t => c.ContainsKey(t.Type))) return false;
            return Allowed(c, typeof(Prefab), EntityQueryOptions.IncludePrefab)
                && Allowed(c, typeof(Disabled), EntityQueryOptions.IncludeDisabledEntities)
                && Allowed(c, typeof(SpawnTag), EntityQueryOptions.IncludeSpawnTag);
        }

        // A tag entity is left out unless the options include it or the query names the tag itself.
        bool Allowed(Dictionary<Type, object> c, Type tag, EntityQueryOptions option) =>
            !c.ContainsKey(tag) || (Options & option) != 0 || Names(All, tag) || Names(Any, tag);

        static bool Names(ComponentType[] types, Type tag) => types != null && types.Any(t => t.Type == tag);
    }

    // The per-world store behind EntityManager copies.
    internal sealed partial class EntityStore
    {
        internal readonly World World;
        internal readonly List<Dictionary<Type, object>> Slots = new() { null }; // index 0 is Entity.Null
        internal EntityStore(World world) { World = world; }

        /// <summary>
        /// Versions are always 1 and a destroyed slot stays null and is never reused, so a stale
        /// Entity just stops resolving; Unity reuses indices and raises the version instead.
        /// </summary>
        internal Dictionary<Type, object> Find(Entity e) =>
            e.Index > 0 && e.Index < Slots.Count && e.Version == 1 ? Slots[e.Index] : null;

        internal Dictionary<Type, object> Get(Entity e) =>
            Find(e) ?? throw new ArgumentException($"{e} does not exist.");

        internal Entity Create(Dictionary<Type, object> components)
        {
            Slots.Add(components);
            return new Entity(Slots.Count - 1, 1);
        }

        internal IEnumerable<Entity> All()
        {
            for (int i = 1; i < Slots.Count; i++) if (Slots[i] != null) yield return new Entity(i, 1);
        }
    }

    internal interface IBufferStorage { IBufferStorage Clone(); }

    internal sealed class BufferStorage<T> : IBufferStorage
    {
        internal readonly List<T> Items = new();
        public IBufferStorage Clone() { var copy = new BufferStorage<T>(); copy.Items.AddRange(Items); return copy; }
    }

    public partial struct EntityManager
    {
        internal readonly EntityStore Store;
        internal EntityManager(EntityStore store) { Store = store; }
        internal World World => Store.World;

        public Entity CreateEntity(params ComponentType[] types)
        {
            var components = new Dictionary<Type, object>();
            foreach (var t in types)
                components[t.Type] = typeof(IBufferElementData).IsAssignableFrom(t.Type)
                    ? Activator.CreateInstance(typeof(BufferStorage<>).MakeGenericType(t.Type), true) : Activator.CreateInstance(t.Type);
            return Store.Create(components);
        }

        // Copies every component and buffer; the copy is not a prefab.
        public Entity Instantiate(Entity template)
        {
            var components = new Dictionary<Type, object>();
            foreach (var (type, value) in Store.Get(template))
                components[type] = value is IBufferStorage buffer ? buffer.Clone() : value;
            components.Remove(typeof(Prefab));
            return Store.Create(components);
        }

        public void DestroyEntity(Entity entity)
        {
            if (Store.Find(entity) != null) Store.Slots[entity.Index] = null;
        }

        public bool Exists(Entity entity) => Store.Find(entity) != null;
        public bool HasComponent<T>(Entity entity) => Store.Find(entity)?.ContainsKey(typeof(T)) == true;
        public bool HasBuffer<T>(Entity entity) => Store.Find(entity)?.GetValueOrDefault(typeof(T)) is BufferStorage<T>;

        public T GetComponentData<T>(Entity entity) =>
            Store.Get(entity).TryGetValue(typeof(T), out var value) && value is T data
                ? data : throw new ArgumentException($"{entity} has no component {typeof(T).Name}.");

        public void SetComponentData<T>(Entity entity, T data)
        {
            var components = Store.Get(entity);
            if (!(components.GetValueOrDefault(typeof(T)) is T))
                throw new ArgumentException($"{entity} has no component {typeof(T).Name}.");
            components[typeof(T)] = data;
        }

        public bool TryGetComponentData<T>(Entity entity, out T data)
        {
            if (Store.Find(entity)?.GetValueOrDefault(typeof(T)) is T value) { data = value; return true; }
            data = default;
            return false;
        }

        public bool AddComponent<T>(Entity entity)
        {
            var components = Store.Get(entity);
            if (components.ContainsKey(typeof(T))) return false;
            components[typeof(T)] = default(T);
            return true;
        }

        public bool AddComponentData<T>(Entity entity, T data)
        {
            var components = Store.Get(entity);
            bool added = !components.ContainsKey(typeof(T));
            components[typeof(T)] = data;
            return added;
        }

        public bool RemoveComponent<T>(Entity entity) => Store.Find(entity)?.Remove(typeof(T)) == true;

        public DynamicBuffer<T> AddBuffer<T>(Entity entity)
        {
            var storage = new BufferStorage<T>();
            Store.Get(entity)[typeof(T)] = storage;
            return new DynamicBuffer<T>(storage);
        }

        /// <summary>
        /// isReadOnly is ignored and writes through the result reach the store, whereas Unity's
        /// safety checks reject writes to a buffer fetched read-only.
        /// </summary>
        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) =>
            Store.Get(entity).GetValueOrDefault(typeof(T)) is BufferStorage<T> storage
                ? new DynamicBuffer<T>(storage) : throw new ArgumentException($"{entity} has no buffer {typeof(T).Name}.");

        public EntityQuery CreateEntityQuery(params ComponentType[] types) =>
            CreateEntityQuery(new EntityQueryDesc { All = types });

        public EntityQuery CreateEntityQuery(params EntityQueryDesc[] descs) => new(Store, descs);
    }

    public static partial class EntityManagerExtensions
    {
        // The `ref` form of TryGetComponentData (the `out` form is the instance method): leaves `data` alone when missing.
        public static bool TryGetComponentData<T>(this EntityManager manager, Entity entity, ref T data)
        {
            if (!manager.TryGetComponentData(entity, out T value)) return false;
            data = value;
            return true;
        }
    }

    public partial struct EntityQuery : IDisposable
    {
        sealed class State { internal EntityStore Store; internal EntityQueryDesc[] Descs; internal bool Disposed; }
        readonly State state;

        internal EntityQuery(EntityStore store, EntityQueryDesc[] descs) { state = new State { Store = store, Descs = descs }; }

        // Evaluated on each call against the current store.
        internal List<Entity> Matching()
        {
            if (state == null || state.Disposed) throw new ObjectDisposedException(nameof(EntityQuery));
            var result = new List<Entity>();
            foreach (var e in state.Store.All())
            {
                var c = state.Store.Slots[e.Index];
                if (state.Descs.Any(d => d.Matches(c))) result.Add(e);
            }
            return result;
        }

        public bool IsEmptyIgnoreFilter => Matching().Count == 0;
        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(Matching().ToArray(), allocator);

        public NativeArray<T> ToComponentDataArray<T>(Allocator allocator)
        {
            var manager = new EntityManager(state.Store);
            return new(Matching().Select(e => manager.GetComponentData<T>(e)).ToArray(), allocator);
        }

        public bool TryGetSingletonEntity<T>(out Entity entity)
        {
            var matches = Matching();
            entity = matches.Count == 1 ? matches[0] : Entity.Null;
            return matches.Count == 1;
        }

        public Entity GetSingletonEntity() =>
            Matching() is { Count: 1 } m ? m[0] : throw new InvalidOperationException("The query does not match exactly one entity.");

        public bool TryGetSingleton<T>(out T value)
        {
            value = default;
            return TryGetSingletonEntity<T>(out var e) && new EntityManager(state.Store).TryGetComponentData(e, out value);
        }

        public void Dispose() { if (state != null) state.Disposed = true; }
    }

    // A live view of an entity's buffer: writes go to the store.
    public partial struct DynamicBuffer<T> : IEnumerable<T>
    {
        /// <summary>
        /// The view holds the list object itself, so it keeps working after other structural
        /// changes to the entity, where Unity invalidates buffer handles on any structural change.
        /// A later AddBuffer swaps in a new list that older views no longer see.
        /// </summary>
        readonly BufferStorage<T> storage;
        internal DynamicBuffer(BufferStorage<T> storage) { this.storage = storage; }
        public bool IsCreated => storage != null;
        public int Length => storage.Items.Count;
        public ref T this[int index] => ref CollectionsMarshal.AsSpan(storage.Items)[index];
        public int Add(T item) { storage.Items.Add(item); return storage.Items.Count - 1; }
        public void RemoveAt(int index) => storage.Items.RemoveAt(index);
        public void Clear() => storage.Items.Clear();

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < storage.Items.Count; i++) yield return storage.Items[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Records structural changes and applies them on Playback. Entities made by CreateEntity are
    // placeholders (negative Index) until Playback, which maps them to the real entities.
    public partial struct EntityCommandBuffer : IDisposable
    {
        sealed class State { internal readonly List<Action<EntityManager, Dictionary<Entity, Entity>>> Commands = new(); internal int Created; internal bool Disposed; }
        readonly State state;

        public EntityCommandBuffer(Allocator allocator) { state = new State(); }

        void Record(Action<EntityManager, Dictionary<Entity, Entity>> command)
        {
            if (state.Disposed) throw new ObjectDisposedException(nameof(EntityCommandBuffer));
            state.Commands.Add(command);
        }

        static Entity Map(Dictionary<Entity, Entity> created, Entity e) => created.GetValueOrDefault(e, e);

        public Entity CreateEntity()
        {
            var placeholder = new Entity(-(++state.Created), 1);
            Record((m, created) => created[placeholder] = m.CreateEntity());
            return placeholder;
        }

        public Entity Instantiate(Entity template)
        {
            var placeholder = new Entity(-(++state.Created), 1);
            Record((m, created) => created[placeholder] = m.Instantiate(Map(created, template)));
            return placeholder;
        }

        public void AddComponent<T>(Entity entity, T data) => Record((m, created) => m.AddComponentData(Map(created, entity), data));
        public void SetComponent<T>(Entity entity, T data) => Record((m, created) => m.SetComponentData(Map(created, entity), data));
        public void RemoveComponent<T>(Entity entity) => Record((m, created) => m.RemoveComponent<T>(Map(created, entity)));
        public void DestroyEntity(Entity entity) => Record((m, created) => m.DestroyEntity(Map(created, entity)));

        /// <summary>
        /// Every call replays all recorded commands and makes fresh entities for the placeholders,
        /// whereas Unity's command buffers by default allow one playback and throw on a second.
        /// </summary>
        public void Playback(EntityManager manager)
        {
            if (state.Disposed) throw new ObjectDisposedException(nameof(EntityCommandBuffer));
            var created = new Dictionary<Entity, Entity>();
            foreach (var command in state.Commands) command(manager, created);
        }

        public void Dispose() { if (state != null) state.Disposed = true; }
    }

    // Read-only data built once; Value is returned by reference.
    public partial struct BlobAssetReference<T> where T : struct
    {
        sealed class Box { internal T Value; }
        readonly Box box;
        BlobAssetReference(Box box) { this.box = box; }
        public static BlobAssetReference<T> Create(T value) => new(new Box { Value = value });
        public bool IsCreated => box != null;
        public ref T Value => ref box.Value;
    }

    public partial struct BlobArray<T>
    {
        readonly T[] items;
        public BlobArray(T[] items) { this.items = items; }
        public int Length => items?.Length ?? 0;
        public ref T this[int index] => ref items[index];
    }

    // Bit values: a client world carries GameClient | LocalSimulation == 513, which the code also writes as (WorldFlags)513.
    [Flags]
    public enum WorldFlags
    {
        None = 0,
        LocalSimulation = 1,
        GameServer = 256,
        GameClient = 512,
    }

    public partial class World : IDisposable
    {
        static readonly List<World> all = new();
        static ulong nextSequenceNumber = 1;
        readonly List<ComponentSystemBase> systems = new();
        readonly List<ComponentSystemGroup> rootGroups = new();
        readonly EntityStore store;

        public World(string name, WorldFlags flags = WorldFlags.None)
        {
            Name = name;
            Flags = flags;
            SequenceNumber = nextSequenceNumber++;
            store = new EntityStore(this);
            IsCreated = true;
            all.Add(this);
        }

        public static IReadOnlyList<World> All => all;
        public static World DefaultGameObjectInjectionWorld { get; set; }

        public string Name { get; }
        public WorldFlags Flags { get; }
        public ulong SequenceNumber { get; }
        public bool IsCreated { get; private set; }
        public TimeData Time { get; private set; }
        public EntityManager EntityManager => new(store);

        // Host hook: raised each frame after Time advanced and before the root groups update
        // (ProjectM stand-ins advance the ServerTime singleton here).
        public event Action<World> FrameStarted;

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase =>
            (T)systems.FirstOrDefault(s => s.GetType() == typeof(T));

        public T GetOrCreateSystemManaged<T>() where T : ComponentSystemBase, new() =>
            GetExistingSystemManaged<T>() ?? CreateSystemManaged<T>();

        public T CreateSystemManaged<T>() where T : ComponentSystemBase, new()
        {
            var system = new T();
            systems.Add(system);
            system.Create(this);
            return system;
        }

        // Host: the groups that Update(deltaTime) runs each frame, in the order added.
        public void AddRootGroup(ComponentSystemGroup group) { if (!rootGroups.Contains(group)) rootGroups.Add(group); }

        // Host: one frame.
        public void Update(float deltaTime)
        {
            if (!IsCreated) throw new ObjectDisposedException(Name);
            Time = new TimeData(Time.ElapsedTime + deltaTime, deltaTime);
            FrameStarted?.Invoke(this);
            foreach (var group in rootGroups.ToArray()) if (IsCreated) group.Update();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (!IsCreated) return;
            foreach (var system in Enumerable.Reverse(systems).ToArray()) system.Destroy();
            systems.Clear();
            rootGroups.Clear();
            store.Slots.RemoveRange(1, store.Slots.Count - 1);
            IsCreated = false;
            all.Remove(this);
            if (DefaultGameObjectInjectionWorld == this) DefaultGameObjectInjectionWorld = null;
        }

        public override string ToString() => Name;
    }

    public abstract partial class ComponentSystemBase
    {
        public World World { get; private set; }
        public EntityManager EntityManager => World.EntityManager;
        public bool Enabled { get; set; } = true;

        internal void Create(World world) { World = world; OnCreate(); }
        internal void Destroy() => OnDestroy();

        protected virtual void OnCreate() { }
        protected virtual void OnDestroy() { }
        public virtual void OnUpdate() { }
        public void Update() { if (Enabled) OnUpdate(); }

        public EntityQuery GetEntityQuery(params ComponentType[] types) => EntityManager.CreateEntityQuery(types);
        public EntityQuery GetEntityQuery(params EntityQueryDesc[] descs) => EntityManager.CreateEntityQuery(descs);
        public Entity GetSingletonEntity<T>() => GetEntityQuery(ComponentType.ReadOnly<T>()).GetSingletonEntity();
    }

    public abstract partial class SystemBase : ComponentSystemBase { }

    // Holds child systems and updates them in order.
    public partial class ComponentSystemGroup : SystemBase
    {
        readonly List<ComponentSystemBase> updateList = new();

        /// <summary>
        /// Systems run in the order they were added, while Unity's groups sort their members by
        /// UpdateBefore and UpdateAfter attributes.
        /// </summary>
        public void AddSystemToUpdateList(ComponentSystemBase system) { if (!updateList.Contains(system)) updateList.Add(system); }

        public override void OnUpdate() => UpdateAllSystems();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void UpdateAllSystems()
        {
            foreach (var system in updateList.ToArray()) if (World.IsCreated) system.Update();
        }
    }
}
