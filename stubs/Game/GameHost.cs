// Stand-in for the game's own start-up and network: boots the server and client worlds with the game's systems, the prefab table and map of gamedata.json, joins players, carries chat and markers between worlds (not the real game).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ProjectM;
using ProjectM.Audio;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using ProjectM.Tiles;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace GameHost
{
    // The game's data: the prefab table and the map (gamedata.json, embedded; Path may name another file).
    public static partial class GameData
    {
        public static string Path { get; set; }
        static JsonObject table;
        static Dictionary<string, JsonObject> entries;
        static Dictionary<string, Type> types;

        public static JsonObject Table => table ??= Read();
        static Dictionary<string, JsonObject> Entries =>
            entries ??= Table["prefabs"].AsArray().Select(e => e.AsObject()).ToDictionary(e => (string)e["name"]);

        static JsonObject Read()
        {
            using var stream = Path != null ? File.OpenRead(Path) : typeof(GameData).Assembly.GetManifestResourceStream("gamedata.json");
            return JsonNode.Parse(stream).AsObject();
        }

        public static PrefabGUID Guid(string name) =>
            new(Entries.TryGetValue(name, out var e) && e["guid"] is { } guid ? (int)guid : PrefabGUID.CalculateGuidHash(name));

        // Fills the world's prefab collection: one Prefab entity per entry that is not a template, named in AssetDataLookup.
        internal static void Fill(World world)
        {
            var manager = world.EntityManager;
            var map = world.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabLookupMap;
            var made = new Dictionary<string, Entity>();
            foreach (var (name, entry) in Entries.Where(e => e.Value["template"] is null))
            {
                var entity = manager.CreateEntity();
                manager.AddComponent<Prefab>(entity);
                manager.AddComponentData(entity, Guid(name));
                map.GuidToEntityMap[Guid(name)] = made[name] = entity;
                map.AssetDataLookup[Guid(name)] = new PrefabAssetData
                {
                    AssetName = name, AssetGuid = entry["asset"] is { } asset ? AssetGuid.FromString((string)asset) : default,
                };
            }
            foreach (var (name, entity) in made)
                foreach (var (type, value) in Components(Entries[name]))
                    Put(manager, entity, TypeOf(type), value, made);
            foreach (var (name, entity) in made)
                if (Entries[name]["abilityBar"] is JsonArray bar) GiveAbilityBar(world, entity, bar.Select(g => Ref(g)).ToArray());
        }

        // An entry's components, its base's first.
        static IEnumerable<KeyValuePair<string, JsonNode>> Components(JsonObject entry)
        {
            var all = new Dictionary<string, JsonNode>();
            for (var e = entry; e != null; e = e["base"] is { } b ? Entries[(string)b] : null)
                foreach (var (type, value) in e["components"]?.AsObject() ?? new JsonObject())
                    all.TryAdd(type, value);
            return all;
        }

        static PrefabGUID Ref(JsonNode node) =>
            node is null ? default : node.GetValueKind() == JsonValueKind.String ? Guid(((string)node).TrimStart('@')) : new PrefabGUID((int)node);

        static Type TypeOf(string name)
        {
            types ??= typeof(GameData).Assembly.GetTypes()
                .Where(t => t.IsValueType && (typeof(IComponentData).IsAssignableFrom(t) || typeof(IBufferElementData).IsAssignableFrom(t)))
                .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.Count() == 1 ? g.First() : null);
            return types.GetValueOrDefault(name) ?? throw new InvalidDataException($"gamedata.json: no single component type named {name}");
        }

        static void Put(EntityManager manager, Entity entity, Type type, JsonNode node, Dictionary<string, Entity> made)
        {
            if (typeof(IBufferElementData).IsAssignableFrom(type))
                Generic(nameof(PutBuffer), type).Invoke(null, new object[] { manager, entity, node.AsArray().Select(n => Value(n, type, made)).ToList() });
            else Generic(nameof(PutComponent), type).Invoke(null, new[] { manager, entity, Value(node, type, made) });
        }

        static MethodInfo Generic(string name, Type type) =>
            typeof(GameData).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type);

        static void PutComponent<T>(EntityManager manager, Entity entity, object value) => manager.AddComponentData(entity, (T)value);

        static void PutBuffer<T>(EntityManager manager, Entity entity, List<object> items)
        {
            var buffer = manager.AddBuffer<T>(entity);
            foreach (var item in items) buffer.Add((T)item);
        }

        // A field value from the table: "@Name" is that entry's guid (its entity for Entity fields); a list fills a constructor;
        // an object fills fields; a plain value fills a struct's first field.
        static object Value(JsonNode node, Type type, Dictionary<string, Entity> made)
        {
            if (node is null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(Entity) || type == typeof(NetworkedEntity))
            {
                var entity = node.GetValueKind() == JsonValueKind.String ? made[((string)node).TrimStart('@')]
                    : made.First(e => Guid(e.Key).GuidHash == (int)node).Value;
                return type == typeof(Entity) ? entity : new NetworkedEntity(false, entity);
            }
            var kind = node.GetValueKind();
            if (type.IsEnum) return kind == JsonValueKind.String ? Enum.Parse(type, (string)node) : Enum.ToObject(type, (long)node);
            if (type == typeof(string)) return (string)node;
            if (type.IsPrimitive)
                return kind == JsonValueKind.String ? Ref(node).GuidHash
                    : kind is JsonValueKind.True or JsonValueKind.False ? Convert.ChangeType((bool)node, type)
                    : Convert.ChangeType(node.GetValue<double>(), type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(BlobAssetReference<>))
                return type.GetMethod("Create").Invoke(null, new[] { Value(node, type.GetGenericArguments()[0], made) });
            if (node is JsonArray list)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(BlobArray<>))
                {
                    var element = type.GetGenericArguments()[0];
                    var items = Array.CreateInstance(element, list.Count);
                    for (int i = 0; i < list.Count; i++) items.SetValue(Value(list[i], element, made), i);
                    return Activator.CreateInstance(type, items);
                }
                var constructor = type.GetConstructors().First(c => c.GetParameters().Length == list.Count);
                return constructor.Invoke(constructor.GetParameters().Select((p, i) => Value(list[i], p.ParameterType, made)).ToArray());
            }
            object value = Activator.CreateInstance(type);
            const BindingFlags fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (node is JsonObject members)
                foreach (var (name, member) in members)
                {
                    var field = type.GetField(name, fields) ?? throw new InvalidDataException($"gamedata.json: {type.Name} has no field {name}");
                    field.SetValue(value, Value(member, field.FieldType, made));
                }
            else if (kind == JsonValueKind.String && type.GetConstructor(new[] { typeof(string) }) is { } text) value = text.Invoke(new object[] { (string)node });
            else type.GetFields(fields)[0].SetValue(value, Value(node, type.GetFields(fields)[0].FieldType, made));
            return value;
        }

        // Gives the unit its ability bar: per native slot index a slot entity, its state entity and the group's ability
        // (a copy of the group's "cast" prefab, else a plain ability with the group's cooldown).
        public static void GiveAbilityBar(World world, Entity unit, IReadOnlyList<PrefabGUID> groups)
        {
            var manager = world.EntityManager;
            var prefabs = PrefabCollectionSystem.GetPrefabLookupMap(world);
            var bar = manager.HasBuffer<AbilityGroupSlotBuffer>(unit) ? manager.GetBuffer<AbilityGroupSlotBuffer>(unit) : manager.AddBuffer<AbilityGroupSlotBuffer>(unit);
            bar.Clear();
            for (int index = 0; index < groups.Count; index++)
            {
                var group = groups[index];
                var state = manager.CreateEntity();
                manager.AddComponentData(state, group);
                manager.AddComponentData(state, new AbilityGroupState { Character = new NetworkedEntity(true, unit), SlotIndex = index, GroupId = group });
                var abilities = manager.AddBuffer<AbilityStateBuffer>(state);
                if (group.GuidHash != 0)
                {
                    var cast = prefabs.TryGetName(group, out var name) ? Ref(Entries[name]["cast"]) : default;
                    var ability = prefabs.GuidToEntityMap.TryGetValue(cast, out var prefab) ? manager.Instantiate(prefab) : manager.CreateEntity();
                    if (!manager.HasComponent<PrefabGUID>(ability)) manager.AddComponentData(ability, group);
                    var abilityState = manager.TryGetComponentData(ability, out AbilityState known) ? known : default;
                    abilityState.AbilityId = cast.GuidHash != 0 ? cast : group;
                    manager.AddComponentData(ability, abilityState);
                    if (!manager.HasComponent<AbilityCooldownData>(ability) && prefabs.GuidToEntityMap.TryGetValue(group, out var groupPrefab)
                        && manager.TryGetComponentData(groupPrefab, out AbilityCooldownData cooldown))
                        manager.AddComponentData(ability, cooldown);
                    abilities.Add(new AbilityStateBuffer { StateEntity = new NetworkedEntity(true, ability) });
                }
                var slot = manager.CreateEntity();
                manager.AddComponentData(slot, new AbilityGroupSlot { StateEntity = new NetworkedEntity(true, state), GroupGuid = new ModifiablePrefabGUID(group) });
                bar.Add(new AbilityGroupSlotBuffer { BaseAbilityGroupOnSlot = group, GroupSlotEntity = new NetworkedEntity(true, slot) });
            }
        }

        // A player's user and character, from the CHAR_Player entry: the equipped weapon, its buff, and the ability bar
        // (the weapon buff's groups on their slots, the entry's abilityBar on the others).
        public static Player BuildPlayer(World world, string name, ulong platformId, float3 at)
        {
            var manager = world.EntityManager;
            var prefabs = PrefabCollectionSystem.GetPrefabLookupMap(world).GuidToEntityMap;
            var entry = Entries["CHAR_Player"];
            var character = manager.Instantiate(prefabs[Guid("CHAR_Player")]);
            var user = manager.CreateEntity();
            manager.AddComponentData(user, new User { IsConnected = true, PlatformId = platformId, LocalCharacter = new NetworkedEntity(true, character) });
            manager.AddComponentData(character, new PlayerCharacter { Name = name, UserEntity = user });
            manager.AddComponentData(character, new Translation { Value = at });
            manager.AddComponentData(character, new LastTranslation { Value = at });
            manager.AddComponentData(character, new PlayerLastValidPosition { LastValidPosition = at });
            var groups = (entry["abilityBar"]?.AsArray().Select(g => Ref(g)) ?? Enumerable.Empty<PrefabGUID>()).ToList();
            while (groups.Count < 8) groups.Add(default);
            if (prefabs.TryGetValue(Ref(entry["weapon"]), out var item))
            {
                var weapon = manager.Instantiate(item);
                manager.AddComponentData(character, new Equipment { WeaponSlot = new EquipmentSlot { SlotEntity = new NetworkedEntity(true, weapon) } });
                var equip = manager.GetComponentData<EquippableData>(weapon);
                if (prefabs.TryGetValue(equip.BuffGuid, out var buffPrefab))
                {
                    var buff = manager.Instantiate(buffPrefab);
                    manager.AddComponentData(buff, new Buff { Target = character });
                    manager.AddComponentData(buff, new EntityOwner { Owner = character });
                    manager.GetBuffer<BuffBuffer>(character).Add(new BuffBuffer { PrefabGuid = equip.BuffGuid, Entity = buff });
                    if (manager.HasBuffer<ReplaceAbilityOnSlotBuff>(buff))
                        foreach (var replace in manager.GetBuffer<ReplaceAbilityOnSlotBuff>(buff)) groups[replace.Slot] = replace.NewGroupId;
                }
            }
            GiveAbilityBar(world, character, groups);
            return new Player(world, name, user);
        }

        // The map: one open floor for the tile world, the prefab root, and per castle its heart, territory, chests and doors.
        internal static void BuildMap(World world)
        {
            var manager = world.EntityManager;
            var prefabs = PrefabCollectionSystem.GetPrefabLookupMap(world);
            var tiles = new TileWorld { ChunkAllocation = new NativeList<int2>(Allocator.Persistent), WorldCells = new NativeList<TileCell>(Allocator.Persistent) };
            tiles.ChunkAllocation.Add(default);
            // The whole map is one cell spanning -8192 to 8192 on both axes, with no collision
            // flags. Unlike the game's terrain, nothing on this map blocks movement or placement.
            tiles.WorldCells.Add(new TileCell { Min = new float2(-8192), Max = new float2(8192), Flags = MapCollisionFlags.None });
            manager.AddComponentData(manager.CreateEntity(), new TileWorldSingleton { Tiles = tiles });
            manager.AddComponentData(manager.CreateEntity(), new RootPrefabCollection { PrefabLookupMap = prefabs, SCTCollectionPrefabGUID = Guid("SCT_Collection") });
            foreach (var castle in Table["map"]["castles"].AsArray())
            {
                var heart = manager.CreateEntity();
                manager.AddComponent<CastleHeart>(heart);
                manager.AddComponentData(heart, new TilePosition(Int2(castle["heartTile"]), Float3(castle["heart"]).y, TileRotation.None));
                manager.AddComponentData(heart, new Translation { Value = Float3(castle["heart"]) });
                var territory = manager.CreateEntity();
                manager.AddComponentData(territory, new CastleTerritory { CastleTerritoryIndex = (int)castle["territory"] });
                var blocks = manager.AddBuffer<CastleTerritoryBlocks>(territory);
                var b = castle["bounds"].AsArray().Select(v => (int)v / 5).ToArray();
                for (int x = b[0]; x < b[2]; x++)
                    for (int z = b[1]; z < b[3]; z++) blocks.Add(new CastleTerritoryBlocks { BlockCoordinate = new int2(x, z) });
                foreach (var chest in castle["chests"]?.AsArray() ?? new JsonArray())
                {
                    var entity = manager.Instantiate(prefabs.GuidToEntityMap[Guid("TM_Stash_Chest_Dungeon")]);
                    manager.SetComponentData(entity, new TilePosition(Int2(chest["tile"]), Float3(chest["at"]).y, TileRotation.None));
                    manager.SetComponentData(entity, new Translation { Value = Float3(chest["at"]) });
                }
                foreach (var door in castle["doors"]?.AsArray() ?? new JsonArray())
                {
                    var entity = manager.CreateEntity();
                    manager.AddComponent<Door>(entity);
                    manager.AddComponentData(entity, new CastleHeartConnection { CastleHeartEntity = new NetworkedEntity(true, heart) });
                    manager.AddComponentData(entity, new Interactable());
                    manager.AddComponentData(entity, new Translation { Value = Float3(door) });
                }
            }
        }

        internal static float3 Float3(JsonNode node) => new((float)node[0], (float)node[1], (float)node[2]);
        static int2 Int2(JsonNode node) => new((int)node[0], (int)node[1]);
    }

    // A joined player: the user entity, and the character it currently names.
    public sealed partial class Player
    {
        internal Player(World world, string name, Entity user) { World = world; Name = name; User = user; }
        public World World { get; }
        public string Name { get; }
        public Entity User { get; }
        public Entity Character => World.EntityManager.TryGetComponentData(User, out User user) ? user.LocalCharacter.GetEntityOnServer() : Entity.Null;
        public float3 Position => World.EntityManager.TryGetComponentData(Character, out Translation at) ? at.Value : default;

        public void Move(float3 to)
        {
            var manager = World.EntityManager;
            manager.SetComponentData(Character, new Translation { Value = to });
            manager.SetComponentData(Character, new LastTranslation { Value = to });
        }

        public void Die() => StatChangeUtility.KillEntity(World.EntityManager, Character, Entity.Null, World.Time.ElapsedTime, StatChangeReason.Default, true);

        // The player asks to respawn where the character fell (the game's request; SpawnCharacterSystem spawns it).
        public void Respawn()
        {
            var commands = new EntityCommandBuffer(Allocator.Temp);
            World.GetExistingSystemManaged<ServerBootstrapSystem>().RespawnCharacter(commands, User, default, Character, Entity.Null, 0);
            commands.Playback(World.EntityManager);
            commands.Dispose();
        }

        // A chat line as the server receives it: the message event and who sent it.
        public void Say(string text)
        {
            var manager = World.EntityManager;
            var message = manager.CreateEntity();
            manager.AddComponentData(message, new ChatMessageEvent { MessageType = ChatMessageType.Local, MessageText = text });
            manager.AddComponentData(message, new FromCharacter { Character = Character, User = User });
        }
    }

    // The game's boot of its dedicated server: world "Server", its systems in update order, prefabs, map, clock and bootstrap flags.
    public sealed partial class Server : IDisposable
    {
        public World World { get; }
        public EntityManager EntityManager => World.EntityManager;
        public Dictionary<string, Player> Players { get; } = new(StringComparer.OrdinalIgnoreCase);
        // Every chat line the server sent out this session, as "<type> <recipient>: <text>".
        public List<string> Chat { get; } = new();
        public event Action<string> ChatLine;
        internal readonly List<Client> Clients = new();

        public Server(string name = "Server")
        {
            World = new World(name, WorldFlags.GameServer);
            World.CreateSystemManaged<PrefabCollectionSystem>();
            World.CreateSystemManaged<ServerScriptMapper>();
            GameData.Fill(World);
            GameData.BuildMap(World);
            ServerTime.Track(World);
            Group(World, typeof(ChatMessageSystem), typeof(AbilityCastSystem), typeof(AbilityRunScriptsSystem), typeof(Spawn_DashSystem),
                typeof(HitCastColliderProcessSystem_Recursive), typeof(CreateGameplayEventOnOwnerSpellHitConsumedSystem),
                typeof(DealDamageSystem), typeof(StatChangeSystem), typeof(MultiplyAbsorbCapByUnitStatsSystem));
            Group(World, typeof(OnDeathSystem), typeof(DeathEventListenerSystem), typeof(DeadCharacterSystem), typeof(RespawnCharacterSystem), typeof(SpawnCharacterSystem),
                typeof(CheckInSunSystem), typeof(LifeTimeSystem));
            var boot = World.CreateSystemManaged<ServerBootstrapSystem>();
            // The bootstrap is marked as loaded and its world state as complete without reading
            // any save. The game's server reaches these flags only after its load finishes.
            boot.ServerIsInitialized = boot._LoadingSuccessful = true;
            boot._SetupWorldState = SetupWorldState.Complete;
        }

        // A root group updating the systems in this order (each a new system of the world).
        internal static ComponentSystemGroup Group(World world, params Type[] systems)
        {
            var group = world.CreateSystemManaged<ComponentSystemGroup>();
            var create = typeof(World).GetMethod(nameof(World.CreateSystemManaged));
            foreach (var type in systems) group.AddSystemToUpdateList((ComponentSystemBase)create.MakeGenericMethod(type).Invoke(world, null));
            world.AddRootGroup(group);
            return group;
        }

        public Player Join(string name, ulong platformId = 0, float3? at = null)
        {
            if (Players.TryGetValue(name, out var known)) return known;
            var spawn = at ?? GameData.Float3(GameData.Table["map"]["spawn"]);
            // A player joined without an id gets one made from a fixed base plus the number of
            // players already joined. For example, the third player to join without an id gets the
            // base plus 2, rather than an id from a platform account.
            return Players[name] = GameData.BuildPlayer(World, name, platformId == 0 ? (ulong)(76561190000000000 + Players.Count) : platformId, spawn);
        }

        // One frame of the given seconds, then the network's part: chat events go out to their users and clients.
        public void Frame(float seconds = 0.05f)
        {
            // The world advances by the step the caller passes, 0.05 seconds by default, not by
            // the engine's measured frame time. Time in these worlds moves only as fast as the
            // frames are called.
            World.Update(seconds);
            var manager = EntityManager;
            using (var sct = manager.CreateEntityQuery(ComponentType.ReadOnly<ScrollingCombatTextMessage>()))
                foreach (var entity in sct.ToEntityArray(Allocator.Temp)) manager.DestroyEntity(entity);
            using var chat = manager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());
            foreach (var entity in chat.ToEntityArray(Allocator.Temp))
            {
                var message = manager.GetComponentData<ChatMessageServerEvent>(entity);
                var to = manager.HasBuffer<SyncToUserBuffer>(entity) ? manager.GetBuffer<SyncToUserBuffer>(entity).Select(s => s.UserEntity).ToList() : null;
                string names = to == null ? "todos" : string.Join(",", Players.Values.Where(p => to.Contains(p.User)).Select(p => p.Name));
                string line = $"{message.MessageType} {names}: {message.MessageText}";
                Chat.Add(line);
                ChatLine?.Invoke(line);
                // Chat reaches a client through a direct call in the same process, with no
                // serialization, loss or delay. A client that is not in Clients never sees it.
                foreach (var client in Clients.Where(c => to == null || to.Contains(c.ServerUser))) client.Receive(message);
                manager.DestroyEntity(entity);
            }
        }

        public void Dispose() => World.Dispose();
    }

    // The game's client: world "Client_0" with the client systems, the local user and character (joined to a server, or
    // on its own), the UI's ability bar and spellbook entries; the network carries markers and chat.
    public sealed partial class Client : IDisposable
    {
        readonly Dictionary<Entity, Entity> mirrors = new();
        readonly Dictionary<PrefabGUID, Sprite> icons = new();

        public World World { get; }
        public Server Server { get; }
        public Player Local { get; }
        internal Entity ServerUser { get; }
        // Chat lines received from the server, and lines this client sent.
        public List<string> Chat { get; } = new();
        public List<string> Sent { get; } = new();
        public event Action<string> ChatLine, ChatSent;

        public Client(Server server = null, string player = "Local", string name = "Client_0")
        {
            Server = server;
            World = new World(name, (WorldFlags)513);
            World.CreateSystemManaged<PrefabCollectionSystem>();
            GameData.Fill(World);
            var audio = World.CreateSystemManaged<StudioManagerSystem>();
            audio.StudioManager = new Stunlock.Fmod.StudioManager { IsInitialized = true };
            foreach (var sound in GameData.Table["client"]["sounds"].AsArray())
                audio.StudioManager.StudioSystem.LoadEvent(FMOD.GUID.Parse((string)sound["id"]), (string)sound["path"]);
            Server.Group(World, typeof(SpawnSequenceForEntitySystem), typeof(ClientChatSystem), typeof(AbilityInputSystem),
                typeof(AbilityBarParentBinderSystem), typeof(SpellbookMenuMapperSystem));
            ServerTime.Track(World, server?.World);
            if (server != null)
            {
                server.Clients.Add(this);
                ServerUser = server.Join(player).User;
                Local = new Player(World, player, Mirror(ServerUser));
            }
            else Local = GameData.BuildPlayer(World, player, 1, GameData.Float3(GameData.Table["map"]["spawn"]));
            World.EntityManager.AddComponent<LocalUser>(Local.User);
            World.EntityManager.AddComponent<LocalCharacter>(Local.Character);
            World.DefaultGameObjectInjectionWorld = World;
            BindUi();
        }

        // One frame: network in, the world's systems, the engine's Update/OnGUI, network out.
        public void Frame(float seconds = 0.05f)
        {
            if (Source != null) Sync();
            BindUi();
            World.Update(seconds);
            EngineHost.Frame(seconds);
            var manager = World.EntityManager;
            using var outgoing = manager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>());
            foreach (var entity in outgoing.ToEntityArray(Allocator.Temp))
            {
                string text = manager.GetComponentData<ChatMessageEvent>(entity).MessageText.ToString();
                Sent.Add(text);
                ChatSent?.Invoke(text);
                if (Server != null) Server.Players[Local.Name].Say(text);
                manager.DestroyEntity(entity);
            }
        }

        // A server chat event arrives: it joins the client world for the chat system.
        public void Receive(ChatMessageServerEvent message)
        {
            World.EntityManager.AddComponentData(World.EntityManager.CreateEntity(), message);
            string line = $"{message.MessageType}: {message.MessageText}";
            Chat.Add(line);
            ChatLine?.Invoke(line);
        }

        // A sequence marker arrives from a server that is not in this process: the networked sequence (651179295) with
        // the marker's data; its Target names an entity of this world.
        public Entity Receive(SpawnSequenceForEntity sequence, float3 at, quaternion rotation, float lifetime)
        {
            var manager = World.EntityManager;
            var marker = manager.Instantiate(PrefabCollectionSystem.GetPrefabLookupMap(World).GuidToEntityMap[new PrefabGUID(651179295)]);
            manager.SetComponentData(marker, sequence);
            manager.SetComponentData(marker, new Translation { Value = at });
            manager.SetComponentData(marker, new Rotation { Value = rotation });
            manager.SetComponentData(marker, new LifeTime { Duration = lifetime, EndAction = LifeTimeEndAction.Destroy });
            return marker;
        }

        // The server's sequence markers are replicated once; the local player's user, character and what they name, every
        // frame; a copy of a destroyed entity goes away.
        void Sync()
        {
            var server = Source.EntityManager;
            foreach (var (source, copy) in mirrors.ToList())
                if (!server.Exists(source))
                {
                    World.EntityManager.DestroyEntity(copy);
                    mirrors.Remove(source);
                }
            using var markers = server.CreateEntityQuery(ComponentType.ReadOnly<SpawnSequenceForEntity>());
            foreach (var marker in markers.ToEntityArray(Allocator.Temp)) if (!mirrors.ContainsKey(marker)) Mirror(marker);
            refresh = new HashSet<Entity>();
            Mirror(ServerUser);
            refresh = null;
        }

        HashSet<Entity> refresh;
        World listened;
        World Source => Server?.World ?? listened;

        // The network for a client made without a server: from now on the markers of that server world are replicated
        // here (with what they name), as for a joined server.
        public void Listen(World server) => listened = server;

        // The client copy of a server entity, made on first use (copied again during a refresh); its entity references
        // point at copies.
        public Entity Mirror(Entity source)
        {
            var server = Source.EntityManager;
            if (source == Entity.Null || !server.Exists(source)) return Entity.Null;
            bool known = mirrors.TryGetValue(source, out var copy) && World.EntityManager.Exists(copy);
            if (known && refresh?.Add(source) != true) return copy;
            if (!known) mirrors[source] = copy = World.EntityManager.CreateEntity();
            refresh?.Add(source);
            var target = World.EntityManager.Store.Get(copy);
            // Every component the server entity holds is copied, not only networked ones, so
            // client code here can read server-side state that a real client would not have.
            foreach (var (type, value) in server.Store.Get(source).ToList())
            {
                if (value is IBufferStorage buffer)
                {
                    var clone = buffer.Clone();
                    var items = (IList)clone.GetType().GetField("Items", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(clone);
                    for (int i = 0; i < items.Count; i++) items[i] = Remap(items[i]);
                    target[type] = clone;
                }
                else target[type] = Remap(value);
            }
            return copy;
        }

        object Remap(object value) => value switch
        {
            Entity entity => Mirror(entity),
            NetworkedEntity networked => new NetworkedEntity(false, Mirror(networked.GetEntityOnServer())),
            _ when value != null && value.GetType().IsValueType && !value.GetType().IsPrimitive && !value.GetType().IsEnum => RemapFields(value),
            _ => value,
        };

        object RemapFields(object value)
        {
            value = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(value); // a copy: the server's own stays as it is
            foreach (var field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.FieldType.IsValueType && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum)
                    field.SetValue(value, Remap(field.GetValue(value)));
            return value;
        }

        // The UI's part: the ability bar shows the local character's slots, the spellbook its unlocked spells.
        void BindUi()
        {
            var manager = World.EntityManager;
            var character = Local.Character;
            var bar = World.GetExistingSystemManaged<AbilityBarParentBinderSystem>();
            bar.Entries.Clear();
            if (manager.HasBuffer<AbilityGroupSlotBuffer>(character))
                foreach (var slot in manager.GetBuffer<AbilityGroupSlotBuffer>(character))
                    bar.Entries.Add(new AbilityBarEntry.Data { AbilityId = slot.BaseAbilityGroupOnSlot, Icon = Icon(slot.BaseAbilityGroupOnSlot) });
            var book = World.GetExistingSystemManaged<SpellbookMenuMapperSystem>();
            book._AbilityDatas.Clear();
            if (manager.HasBuffer<UnlockedSpellBookAbility>(character))
                book._AbilityDatas.Add(manager.GetBuffer<UnlockedSpellBookAbility>(character)
                    .Select(s => new SpellbookMenuMapperSystem.Entry { AbilityData = new AbilityBarEntry.Data { AbilityId = s.Ability, Icon = Icon(s.Ability) } }).ToList());
            book.RefreshSpellSchool();
        }

        Sprite Icon(PrefabGUID group)
        {
            // Icons are empty sprites named after the prefab, or after the guid when the prefab
            // table has no name for it. No art is loaded, and one sprite is cached per group.
            if (!icons.TryGetValue(group, out var sprite))
                icons[group] = sprite = new Sprite { name = PrefabCollectionSystem.GetPrefabLookupMap(World).GetName(group) ?? group.ToString() };
            return sprite;
        }

        public void Dispose()
        {
            Server?.Clients.Remove(this);
            World.Dispose();
        }
    }
}
