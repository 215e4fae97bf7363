/*
 * Hooks a reflected external unit spawn service and several server systems to change how dungeons
 * play. Units spawned with holy tags get a faction override, and dungeon bosses and named
 * encounters are registered with CombatDiagnostics when they spawn. Players who die inside a
 * dungeon territory keep their inventory and respawn at a fixed point for that territory. Create
 * resolves the external types by reflection, and Patch installs the Harmony hooks; every hook is
 * static and forwards to the single instance held in active, so nothing runs before Patch and
 * everything stops after Unbind. Deaths flow from ProtectDeathInventory and RecordDungeonDeaths
 * into dungeonDeaths, then through StartDungeonResurrections and SetDungeonRespawn, and
 * VerifyDungeonRespawns moves a character that still appears elsewhere. A separate path caches the
 * block coordinates of dungeon territories every two seconds and clears sun exposure for players
 * standing on them.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Float3Position = Il2CppSystem.Nullable_Unboxed<Unity.Mathematics.float3>;

namespace WolfDashMechanic
{
    /// <summary>
    /// One instance is made per Create call, and only the one passed through Patch receives hook
    /// calls.
    /// </summary>
    internal sealed class DungeonWolfScope
    {
        private readonly ManualLogSource log;
        /// <summary>
        /// Keyed by spawn tag; holds the prefab id a boss must have to count as vanilla, and the
        /// health used when no dungeonBossHealth override is set.
        /// </summary>
        private readonly Dictionary<string, (int Spawn, int Health)> bossGroups;
        /// <summary>
        /// The external Spawn(Order, ref string) method; Create only builds an instance when it
        /// returns Entity.
        /// </summary>
        private readonly MethodInfo spawnMethod;
        /// <summary>
        /// Static property read at spawn time to get the World in which registrations happen.
        /// </summary>
        private readonly PropertyInfo serverWorld;
        /// <summary>
        /// Fields of the external Order type: Guid holds the prefab id, Tag the spawn group, Boss
        /// the boss flag and Territory the plot index.
        /// </summary>
        private readonly FieldInfo prefabField;
        private readonly FieldInfo tagField;
        private readonly FieldInfo bossField;
        private readonly FieldInfo plotIndexField;
        /// <summary>
        /// Not type-checked in Create; AssignFaction only writes it when it turns out to be an int
        /// field.
        /// </summary>
        private readonly FieldInfo factionFromField;
        /// <summary>
        /// Seven tags built in Create from the paladin territory; spawns with any of them get
        /// HolySpiritFaction and are registered as holy units.
        /// </summary>
        private readonly HashSet<string> holyGroups;
        /// <summary>
        /// A subset of holyGroups whose spawns may also be registered as paladins.
        /// </summary>
        private readonly HashSet<string> paladinGroups;
        private readonly string angelGroup;
        /// <summary>
        /// Zero or less disables Tristan registration.
        /// </summary>
        private readonly int tristanTerritory;
        /// <summary>
        /// When positive, it replaces every dungeon boss's health and enables npcHealthMultiplier;
        /// otherwise vanilla bosses use their bossGroups health.
        /// </summary>
        private readonly int dungeonBossHealth;
        private readonly int dungeonBossLevel;
        private readonly float npcHealthMultiplier;
        /// <summary>
        /// Static target of all Harmony hooks; null makes each hook a no-op.
        /// </summary>
        private static DungeonWolfScope active;
        private const int HunterTerritory = 107;
        private const int HolySpiritFaction = 1728773109;
        private const int MeredithSpawn = 850622034;
        private const int VincentSpawn = -1905691330;
        private const int FallenAngelSpawn = -1737346940;
        private const int TristanSpawn = -1449631170;
        private const int BelmontSpawn = 336560131;
        private const int CristinaSpawn = -99012450;
        private const int JadeSpawn = -1968372384;
        /// <summary>
        /// Only territories listed here get redirected respawns; deaths in other dungeon
        /// territories still keep the inventory but are not tracked.
        /// </summary>
        private static readonly Dictionary<int, float3> DungeonRespawnPoints = new Dictionary<int, float3>
        {
            [11] = new(-2000.3862f, 5.106003f, -1668.098f),
            [86] = new(-1457.7715f, 4.137011f, -672.6349f),
            [107] = new(-1112.4164f, 5.024002f, -437.3635f),
        };
        /// <summary>
        /// Players who died in a dungeon territory, mapped to that territory; being keyed by
        /// entity, the entries are dropped whenever the server world changes.
        /// </summary>
        private readonly Dictionary<Entity, int> dungeonDeaths;
        /// <summary>
        /// Scratch set rebuilt on each StartDungeonResurrections call from pending spawn requests
        /// that are not first spawns.
        /// </summary>
        private readonly HashSet<Entity> nativeRespawns;
        /// <summary>
        /// Collects entries to remove after enumerating dungeonDeaths, since a Dictionary cannot be
        /// changed while it is enumerated.
        /// </summary>
        private readonly List<Entity> resolvedDeaths;
        /// <summary>
        /// Pending position checks keyed by user entity: the character that died, its territory,
        /// and the elapsed world time after which the check is dropped.
        /// </summary>
        private readonly Dictionary<Entity, (Entity Character, int Territory, double ExpiresAt)> dungeonSpawnChecks;
        private readonly List<Entity> resolvedSpawnChecks;
        /// <summary>
        /// Sequence number of the world whose entities dungeonDeaths and dungeonSpawnChecks refer
        /// to.
        /// </summary>
        private ulong deathWorld;
        private CombatDiagnostics diagnostics;
        /// <summary>
        /// Optional reflection targets filled by Create's object initializer; any may be null, and
        /// each user checks before relying on them.
        /// </summary>
        private FieldInfo heart;
        private FieldInfo containment;
        private PropertyInfo containedRoom;
        private MethodInfo floorAt;
        private PropertyInfo floorRoom;
        private FieldInfo spawnPosition;
        private MethodInfo containmentBreach;
        private FieldInfo trackedUnit;
        private MethodInfo enqueueAt;
        private MethodInfo resolvePlot;
        private PropertyInfo objectSpawn;
        private PropertyInfo castleEvents;
        private FieldInfo castleEventFile;
        private PropertyInfo castleLayouts;
        private PropertyInfo layoutGroups;
        private PropertyInfo groupMarkers;
        /// <summary>
        /// Maps a world position to a block coordinate in the same space as CastleTerritoryBlocks;
        /// without it the sun hook is not installed.
        /// </summary>
        private Func<float3, int2> sunBlockAt;
        /// <summary>
        /// Block coordinates of every territory with dungeon markers, rebuilt every two seconds.
        /// </summary>
        private readonly HashSet<int2> dungeonSunBlocks;
        private EntityQuery sunPlayers;
        private EntityQuery sunTerritories;
        /// <summary>
        /// Nullable so the first call always builds the queries, whatever the world's sequence
        /// number.
        /// </summary>
        private ulong? sunWorld;
        private double nextSunTerritoryRefresh;
        private bool sunErrorLogged;
        /// <summary>
        /// Only stores its arguments and creates empty collections; Create sets the optional
        /// reflection fields afterwards.
        /// </summary>
        public DungeonWolfScope(ManualLogSource log, Dictionary<string, (int Spawn, int Health)> groups, MethodInfo spawn, PropertyInfo serverWorld, FieldInfo prefab, FieldInfo tag, FieldInfo boss, FieldInfo plotIndex, FieldInfo factionFrom, HashSet<string> holyGroups, HashSet<string> paladinGroups, string angelGroup, int tristanTerritory, int dungeonBossHealth, int dungeonBossLevel, float npcHealthMultiplier)
        {
            this.log = log;
            bossGroups = groups;
            spawnMethod = spawn;
            this.serverWorld = serverWorld;
            prefabField = prefab;
            tagField = tag;
            bossField = boss;
            plotIndexField = plotIndex;
            factionFromField = factionFrom;
            this.holyGroups = holyGroups;
            this.paladinGroups = paladinGroups;
            this.angelGroup = angelGroup;
            this.tristanTerritory = tristanTerritory;
            this.dungeonBossHealth = dungeonBossHealth;
            this.dungeonBossLevel = dungeonBossLevel;
            this.npcHealthMultiplier = npcHealthMultiplier;
            dungeonDeaths = [];
            nativeRespawns = [];
            resolvedDeaths = [];
            dungeonSpawnChecks = [];
            resolvedSpawnChecks = [];
            dungeonSunBlocks = [];
        }
        internal static DungeonWolfScope Create(ManualLogSource log, int paladinTerritory, Dictionary<string, (int Spawn, int Health)> groups, int dungeonBossHealth, int dungeonBossLevel, float npcHealthMultiplier, int tristanTerritory)
        {
            // Looks up the external assembly by its simple name among those already loaded; if it
            // is not loaded yet, every later lookup yields null and Create returns null.
            Assembly assembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), candidate => candidate.GetName().Name == "Uriel");
            Type service = assembly?.GetType("Uriel.Services.UnitSpawnService");
            Type order = service?.GetNestedType("Order", BindingFlags.Public | BindingFlags.NonPublic);
            if (order is not null)
            {
                // Matches the exact signature Spawn(Order, ref string); any other overload is not
                // found.
                MethodInfo spawn = AccessTools.DeclaredMethod(service, "Spawn", [order, typeof(string).MakeByRefType()]);
                PropertyInfo serverWorld = assembly.GetType("Uriel.Core")?.GetProperty("Server", BindingFlags.Public | BindingFlags.Static);
                FieldInfo prefab = order.GetField("Guid");
                FieldInfo tag = order.GetField("Tag");
                FieldInfo boss = order.GetField("Boss");
                FieldInfo plotIndex = order.GetField("Territory");
                // Every member the boss hooks need must exist with exactly these types; any
                // mismatch falls through to the error log and a null result.
                if (spawn?.ReturnType == typeof(Entity)
                    && serverWorld?.PropertyType == typeof(World)
                    && prefab?.FieldType == typeof(int)
                    && tag?.FieldType == typeof(string)
                    && boss?.FieldType == typeof(bool)
                    && plotIndex?.FieldType == typeof(int))
                {
                    Type floorIndex = assembly.GetType("Uriel.Services.CastleFloorIndex");
                    PropertyInfo castleEvents = assembly.GetType("Uriel.Core")?.GetProperty("Events");
                    // _file is a non-public instance field on the type returned by Events, and is
                    // read later through ReadDungeonLayouts.
                    FieldInfo castleEventFile = castleEvents?.PropertyType.GetField("_file", BindingFlags.Instance | BindingFlags.NonPublic);
                    BindingFlags nestedMarkerFlags = BindingFlags.Public | BindingFlags.NonPublic;
                    FieldInfo contain = order.GetField("Contain");
                    // With paladinTerritory 5, the first holy tag is ev5:patrulha_sagrada; the
                    // last three holy tags also make up paladinGroups, and the angel tag uses the
                    // same prefix.
                    return new DungeonWolfScope(log, groups, spawn, serverWorld, prefab, tag, boss, plotIndex, order.GetField("FactionFrom"), ["ev" + paladinTerritory + ":patrulha_sagrada", "ev" + paladinTerritory + ":guardioes_do_castelo", "ev" + paladinTerritory + ":ordem_religiosa", "ev" + paladinTerritory + ":inquisidores", "ev" + paladinTerritory + ":cruzados_sagrados", "ev" + paladinTerritory + ":conselho_da_luz", "ev" + paladinTerritory + ":guarda_real"], ["ev" + paladinTerritory + ":cruzados_sagrados", "ev" + paladinTerritory + ":conselho_da_luz", "ev" + paladinTerritory + ":guarda_real"], "ev" + paladinTerritory + ":anjo_divino", tristanTerritory, dungeonBossHealth, dungeonBossLevel, npcHealthMultiplier)
                    {
                        heart = order.GetField("Heart"),
                        containment = contain,
                        containedRoom = contain?.FieldType.GetProperty("Room"),
                        floorAt = floorIndex?.GetMethod("TryFloorAt"),
                        spawnPosition = order.GetField("Spot"),
                        containmentBreach = AccessTools.DeclaredMethod(service, "Breach"),
                        trackedUnit = service?.GetNestedType("Tracked", BindingFlags.NonPublic)?.GetField("Unit"),
                        enqueueAt = AccessTools.DeclaredMethod(service, "EnqueueAt"),
                        resolvePlot = assembly.GetType("Uriel.Services.ObjectSpawnService")?.GetMethod("TryResolvePlot", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                        objectSpawn = assembly.GetType("Uriel.Core")?.GetProperty("ObjectSpawn"),
                        sunBlockAt = assembly.GetType("Uriel.Services.ObjectSpawnService")
                            ?.GetMethod("ConvertPosToBlockCoord", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                            ?.CreateDelegate<Func<float3, int2>>(),
                        castleEvents = castleEvents,
                        castleEventFile = castleEventFile,
                        castleLayouts = castleEventFile?.FieldType.GetProperty("Layouts"),
                        layoutGroups = castleEvents?.PropertyType.GetNestedType("Layout", nestedMarkerFlags)?.GetProperty("Groups"),
                        groupMarkers = castleEvents?.PropertyType.GetNestedType("Group", nestedMarkerFlags)?.GetProperty("Markers"),
                        floorRoom = floorIndex?.GetNestedType("Floor", BindingFlags.NonPublic)?.GetProperty("Room"),
                    };
                }
            }
            // Reached when the assembly, the Order type or a required member is missing or has the
            // wrong type; callers receive null and must not call Patch.
            log.LogError("O Uriel não disponibilizou a integração de spawn esperada. Os chefes da dungeon não serão modificados.");
            return null;
        }
        /// <summary>
        /// Call once on the instance returned by Create; it installs the hooks and makes this
        /// instance the target of every static hook.
        /// </summary>
        internal void Patch(Harmony harmony, CombatDiagnostics combat)
        {
            diagnostics = combat;
            // Set before patching, so a hook that fires right after installation finds the
            // instance.
            active = this;
            harmony.Patch(spawnMethod, prefix: new HarmonyMethod(typeof(DungeonWolfScope), nameof(BeforeSpawn)), postfix: new HarmonyMethod(typeof(DungeonWolfScope), nameof(AfterSpawn)));
            // The containment postfix needs both Breach and the Tracked.Unit field, because it
            // reads the unit from the tracked argument.
            if (containmentBreach is not null && trackedUnit is not null)
            {
                harmony.Patch(containmentBreach, postfix: new HarmonyMethod(typeof(DungeonWolfScope), nameof(AfterContainmentCheck)));
            }
            // BeforeEnqueue routes through ResolveJadeSpawn, which cannot work without
            // TryResolvePlot.
            if (enqueueAt is not null && resolvePlot is not null)
            {
                harmony.Patch(enqueueAt, prefix: new HarmonyMethod(typeof(DungeonWolfScope), nameof(BeforeEnqueue)));
            }
            // Prefix, so dungeon players can be removed from the drop list before
            // DropInventoryOnDeath acts on it.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(OnDeathSystem), "DropInventoryOnDeath"),
                prefix: new HarmonyMethod(typeof(DungeonWolfScope), nameof(BeforeDeathInventoryDrop)));
            // Prefix, so the death event query is read before the system processes it.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(DeathEventListenerSystem), nameof(DeathEventListenerSystem.OnUpdate)),
                prefix: new HarmonyMethod(typeof(DungeonWolfScope), nameof(BeforeDeathEvents)));
            // Postfix: runs after the game's respawn update, then issues direct respawns for
            // recorded dungeon deaths.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(RespawnCharacterSystem), nameof(RespawnCharacterSystem.OnUpdate)),
                postfix: new HarmonyMethod(typeof(DungeonWolfScope), nameof(AfterRespawnUpdate)));
            // The prefix rewrites pending spawn requests to the dungeon point; the postfix checks
            // where the new character actually ended up.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(SpawnCharacterSystem), nameof(SpawnCharacterSystem.OnUpdate)),
                prefix: new HarmonyMethod(typeof(DungeonWolfScope), nameof(BeforeCharacterSpawn)),
                postfix: new HarmonyMethod(typeof(DungeonWolfScope), nameof(AfterCharacterSpawn)));
            // The sun hook is installed last, so a missing converter skips only sun handling.
            if (sunBlockAt is null)
            {
                log.LogWarning("DG_SOL: conversão de coordenadas do Uriel indisponível.");
                return;
            }
            // Postfix, so the sun state the game computed is overwritten for players on dungeon
            // blocks.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(CheckInSunSystem), nameof(SystemBase.OnUpdate)),
                postfix: new HarmonyMethod(typeof(DungeonWolfScope), nameof(AfterCheckInSun)));
        }
        /// <summary>
        /// Stops every hook from acting; the Harmony patches themselves stay installed.
        /// </summary>
        internal static void Unbind()
        {
            active = null;
        }
        /// <summary>
        /// Harmony passes the first argument, the Order object, as __0.
        /// </summary>
        private static void BeforeSpawn(object __0)
        {
            active?.AssignFaction(__0);
        }
        private static void BeforeDeathInventoryDrop(OnDeathSystem __instance)
        {
            active?.ProtectDeathInventory(__instance);
        }
        private static void BeforeDeathEvents(DeathEventListenerSystem __instance)
        {
            active?.RecordDungeonDeaths(__instance);
        }
        private static void AfterRespawnUpdate(RespawnCharacterSystem __instance)
        {
            active?.StartDungeonResurrections(__instance.World);
        }
        private static void BeforeCharacterSpawn(SpawnCharacterSystem __instance)
        {
            active?.SetDungeonRespawn(__instance);
        }
        private static void AfterCharacterSpawn(SpawnCharacterSystem __instance)
        {
            active?.VerifyDungeonRespawns(__instance.World);
        }
        private static void AfterCheckInSun(CheckInSunSystem __instance)
        {
            active?.ShadeDungeonPlayers(__instance);
        }
        /// <summary>
        /// Lets other code ask whether a player stands on a cached dungeon block. The cache may be
        /// up to two seconds old, and it is empty before the first sun refresh, which gives false.
        /// </summary>
        internal static bool HasDungeonShade(EntityManager manager, Entity player)
        {
            DungeonWolfScope scope = active;
            if (scope?.sunBlockAt is null || scope.dungeonSunBlocks is null || scope.dungeonSunBlocks.Count == 0
                || !manager.Exists(player) || !manager.HasComponent<PlayerCharacter>(player)
                || !manager.TryGetComponentData(player, out Translation position))
            {
                return false;
            }
            return scope.dungeonSunBlocks.Contains(scope.sunBlockAt(position.Value));
        }
        private void ShadeDungeonPlayers(CheckInSunSystem system)
        {
            World world = system.World;
            // Only the server world is handled.
            if (world.Name != "Server" || sunBlockAt is null)
            {
                return;
            }
            try
            {
                // A new server world has a new sequence number, so the queries are rebuilt for it,
                // and zeroing the refresh time forces a block refresh on this call.
                if (sunWorld != world.SequenceNumber)
                {
                    sunPlayers = system.GetEntityQuery(
                        ComponentType.ReadOnly<PlayerCharacter>(),
                        ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadWrite<TakeDamageInSun>());
                    // Includes disabled entities and those carrying the spawn tag, which a default
                    // query skips.
                    sunTerritories = system.GetEntityQuery(new EntityQueryDesc
                    {
                        Options = EntityQueryOptions.IncludeDisabledEntities | EntityQueryOptions.IncludeSpawnTag,
                        All = new ComponentType[]
                        {
                            ComponentType.ReadOnly<CastleTerritory>(),
                            ComponentType.ReadOnly<CastleTerritoryBlocks>()
                        }
                    });
                    sunWorld = world.SequenceNumber;
                    nextSunTerritoryRefresh = 0d;
                }
                double now = world.Time.ElapsedTime;
                // Refreshes every two seconds of world time: after a refresh at now = 10.5, the
                // next one happens on the first call where ElapsedTime reaches 12.5.
                if (now >= nextSunTerritoryRefresh)
                {
                    nextSunTerritoryRefresh = now + 2d;
                    RefreshDungeonSunBlocks(system.EntityManager);
                }
                // There is nothing to shade when no dungeon block is cached or no player matches.
                if (dungeonSunBlocks.Count == 0 || sunPlayers.IsEmptyIgnoreFilter)
                {
                    return;
                }
                EntityManager manager = system.EntityManager;
                NativeArray<Entity> players = sunPlayers.ToEntityArray(Allocator.Temp);
                try
                {
                    foreach (Entity player in players)
                    {
                        TakeDamageInSun exposure = manager.GetComponentData<TakeDamageInSun>(player);
                        // Only players the game marked as exposed are written, so components that
                        // are already zero are left alone.
                        if ((exposure.IsInSun || exposure.SunIntensity != 0f)
                            && dungeonSunBlocks.Contains(sunBlockAt(manager.GetComponentData<Translation>(player).Value)))
                        {
                            exposure.IsInSun = false;
                            exposure.SunIntensity = 0;
                            manager.SetComponentData(player, exposure);
                        }
                    }
                }
                finally
                {
                    // Temp arrays are disposed even when a component read throws.
                    players.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged, so an error that repeats every frame does not
                // fill the log; later failures are dropped silently.
                if (!sunErrorLogged)
                {
                    log.LogWarning($"DG_SOL: {ex.Message}.");
                }
                sunErrorLogged = true;
            }
        }
        /// <summary>
        /// Clears first, so when layouts cannot be read the cache ends empty and no one is shaded.
        /// </summary>
        private void RefreshDungeonSunBlocks(EntityManager manager)
        {
            dungeonSunBlocks.Clear();
            IDictionary layouts = ReadDungeonLayouts();
            if (layouts is null || layouts.Count == 0)
            {
                return;
            }
            NativeArray<Entity> territories = sunTerritories.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (Entity territory in territories)
                {
                    // Territories are matched to layouts by CastleTerritoryIndex, the same index
                    // HasDungeonMarkers looks up.
                    int index = manager.GetComponentData<CastleTerritory>(territory).CastleTerritoryIndex;
                    if (!HasDungeonMarkers(layouts, index))
                    {
                        continue;
                    }
                    // The buffer is opened read-only; every block of a dungeon territory is added,
                    // so shading covers the whole territory.
                    foreach (CastleTerritoryBlocks block in manager.GetBuffer<CastleTerritoryBlocks>(territory, true))
                    {
                        dungeonSunBlocks.Add(block.BlockCoordinate);
                    }
                }
            }
            finally
            {
                territories.Dispose();
            }
        }
        /// <summary>
        /// Entity keys only mean something within one world; when the sequence number changes, both
        /// pending dictionaries are emptied before use.
        /// </summary>
        private void UseDeathWorld(World world)
        {
            if (deathWorld == world.SequenceNumber)
            {
                return;
            }
            dungeonDeaths.Clear();
            dungeonSpawnChecks.Clear();
            deathWorld = world.SequenceNumber;
        }
        /// <summary>
        /// Called from outside to queue a respawn at the HunterTerritory point for a player; TryAdd
        /// leaves an earlier record for that player unchanged.
        /// </summary>
        internal static void MarkJadeWipeRespawn(World world, Entity player)
        {
            DungeonWolfScope scope = active;
            if (scope is null || world.Name != "Server" || !world.EntityManager.HasComponent<PlayerCharacter>(player))
            {
                return;
            }
            scope.UseDeathWorld(world);
            scope.dungeonDeaths.TryAdd(player, HunterTerritory);
        }
        private void RecordDungeonDeaths(DeathEventListenerSystem system)
        {
            if (system.World.Name != "Server" || system._DeathEventQuery.IsEmptyIgnoreFilter)
            {
                return;
            }
            UseDeathWorld(system.World);
            NativeArray<DeathEvent> events = system._DeathEventQuery.ToComponentDataArray<DeathEvent>(Allocator.Temp);
            try
            {
                EntityManager manager = system.EntityManager;
                foreach (DeathEvent death in events)
                {
                    Entity player = death.Died;
                    if (!manager.HasComponent<PlayerCharacter>(player))
                    {
                        // Every non-player death is handed to diagnostics.FinishJadeOnDeath and is
                        // not tracked here.
                        diagnostics?.FinishJadeOnDeath(system.World, player);
                        continue;
                    }
                    // The first recorded territory wins; deaths without a position, outside
                    // dungeon territories, or in a territory without a respawn point are ignored.
                    if (dungeonDeaths.ContainsKey(player)
                        || !manager.TryGetComponentData(player, out Translation origin)
                        || !TryGetDungeonTerritory(origin.Value, out int territory)
                        || !DungeonRespawnPoints.ContainsKey(territory))
                    {
                        continue;
                    }
                    dungeonDeaths.Add(player, territory);
                    log.LogInfo($"DG_RESPAWN_MORTE terreno={territory} jogador={player} origem={origin.Value}");
                }
            }
            catch (Exception ex)
            {
                log.LogWarning($"DG_RESPAWN_MORTE_ERRO {ex.Message}");
            }
            finally
            {
                events.Dispose();
            }
        }
        /// <summary>
        /// Runs after RespawnCharacterSystem. It first runs the pending position checks, then
        /// respawns recorded players directly unless the game already has a spawn request for them.
        /// </summary>
        private void StartDungeonResurrections(World world)
        {
            if (world.Name != "Server")
            {
                return;
            }
            UseDeathWorld(world);
            VerifyDungeonRespawns(world);
            // Needs an initialized ServerBootstrapSystem to issue respawns, and
            // SpawnCharacterSystem to read pending requests.
            if (dungeonDeaths.Count == 0
                || world.GetExistingSystemManaged<ServerBootstrapSystem>() is not { ServerIsInitialized: true } server
                || world.GetExistingSystemManaged<SpawnCharacterSystem>() is not SpawnCharacterSystem spawner)
            {
                return;
            }
            EntityManager manager = world.EntityManager;
            NativeArray<SpawnCharacter> requests = spawner._SpawnCharacterQuery.ToComponentDataArray<SpawnCharacter>(Allocator.Temp);
            EntityCommandBuffer commands = new(Allocator.Temp);
            try
            {
                // Characters named in pending requests that are not first spawns already have a
                // spawn in progress; they are left to SetDungeonRespawn and skipped here.
                foreach (SpawnCharacter request in requests)
                {
                    if (!request.FirstTimeSpawn)
                    {
                        nativeRespawns.Add(request.PreviousCharacter);
                    }
                }
                foreach ((Entity player, int territory) in dungeonDeaths)
                {
                    if (nativeRespawns.Contains(player))
                    {
                        continue;
                    }
                    // The record is dropped when the entity is no longer a player, is alive, has
                    // no user, or is no longer that user's current character.
                    if (!manager.TryGetComponentData(player, out PlayerCharacter character)
                        || !manager.TryGetComponentData(player, out Health health)
                        || !health.IsDead
                        || !manager.TryGetComponentData(character.UserEntity, out User user)
                        || user.LocalCharacter.GetEntityOnServer() != player)
                    {
                        resolvedDeaths.Add(player);
                        continue;
                    }
                    // A disconnected user or a missing RespawnCharacter component keeps the record
                    // for a later frame.
                    if (!user.IsConnected || !manager.TryGetComponentData(player, out RespawnCharacter request))
                    {
                        continue;
                    }
                    float3 destination = DungeonRespawnPoints[territory];
                    // The respawn is queued into the command buffer. The record is not removed
                    // here; it leaves through SetDungeonRespawn or through the checks above on a
                    // later call.
                    server.RespawnCharacter(commands, character.UserEntity, new Float3Position(destination), player, request.FadeEntity, 0);
                    log.LogInfo($"DG_RESPAWN_DIRETO terreno={territory} jogador={player} destino={destination}");
                }
                // Commands are played back once after the loop, so all of this frame's respawns
                // apply together; an exception before this point skips them all.
                commands.Playback(manager);
            }
            catch (Exception ex)
            {
                log.LogWarning($"DG_RESPAWN_DIRETO_ERRO {ex.Message}");
            }
            finally
            {
                commands.Dispose();
                requests.Dispose();
                // Removal waits until enumeration has ended, and both scratch collections are
                // cleared so the next call starts empty.
                foreach (Entity resolved in resolvedDeaths)
                {
                    dungeonDeaths.Remove(resolved);
                }
                resolvedDeaths.Clear();
                nativeRespawns.Clear();
            }
        }
        /// <summary>
        /// Runs before SpawnCharacterSystem consumes its requests, so changes written here decide
        /// where the new character appears.
        /// </summary>
        private void SetDungeonRespawn(SpawnCharacterSystem system)
        {
            if (system.World.Name != "Server" || system._SpawnCharacterQuery.IsEmptyIgnoreFilter)
            {
                return;
            }
            UseDeathWorld(system.World);
            NativeArray<Entity> spawns = system._SpawnCharacterQuery.ToEntityArray(Allocator.Temp);
            try
            {
                EntityManager manager = system.EntityManager;
                foreach (Entity spawn in spawns)
                {
                    SpawnCharacter request = manager.GetComponentData<SpawnCharacter>(spawn);
                    Entity previous = request.PreviousCharacter;
                    // First spawns, requests that have already spawned, and requests without a
                    // previous character are not respawns after a death.
                    if (request.FirstTimeSpawn || request.HasSpawned || previous == Entity.Null)
                    {
                        continue;
                    }
                    // The territory comes from dungeonDeaths or, if the death was not recorded,
                    // from the position of the previous character while it is a dead player.
                    if (!dungeonDeaths.TryGetValue(previous, out int territory)
                        && !(manager.HasComponent<PlayerCharacter>(previous)
                            && manager.TryGetComponentData(previous, out Health previousHealth)
                            && previousHealth.IsDead
                            && manager.TryGetComponentData(previous, out Translation previousOrigin)
                            && TryGetDungeonTerritory(previousOrigin.Value, out territory)))
                    {
                        continue;
                    }
                    // A dungeon territory without a respawn point keeps the game's normal spawn.
                    if (!DungeonRespawnPoints.TryGetValue(territory, out float3 destination))
                    {
                        continue;
                    }
                    // A check is added per user but left unchanged while it targets the same
                    // character, so the 60 second expiry set on the first frame is not pushed back
                    // by later frames.
                    if (request.User != Entity.Null
                        && (!dungeonSpawnChecks.TryGetValue(request.User, out var check) || check.Character != previous))
                    {
                        dungeonSpawnChecks[request.User] = (previous, territory,
                            system.World.Time.ElapsedTime + 60d);
                    }
                    // When the request already spawns at the destination without a coffin, as
                    // after a direct respawn, only the record is cleared.
                    if (request.UseCustomSpawnLocation
                        && request.CoffinEntity == Entity.Null
                        && math.all(request.CustomSpawnLocation == destination))
                    {
                        dungeonDeaths.Remove(previous);
                        continue;
                    }
                    // Rewrites the request into a custom spawn at the destination with no coffin,
                    // writes it back to the spawn entity, then drops the death record.
                    request.UseCustomSpawnLocation = true;
                    request.CustomSpawnLocation = destination;
                    request.CoffinEntity = Entity.Null;
                    manager.SetComponentData(spawn, request);
                    dungeonDeaths.Remove(previous);
                    log.LogInfo($"DG_RESPAWN terreno={territory} jogador={previous} destino={destination}");
                }
            }
            catch (Exception ex)
            {
                log.LogWarning($"DG_RESPAWN_ERRO {ex.Message}");
            }
            finally
            {
                spawns.Dispose();
            }
        }

        /// <summary>
        /// Runs after each SpawnCharacterSystem update and at the start of
        /// StartDungeonResurrections.
        /// </summary>
        private void VerifyDungeonRespawns(World world)
        {
            if (world.Name != "Server" || dungeonSpawnChecks.Count == 0)
            {
                return;
            }
            UseDeathWorld(world);
            EntityManager manager = world.EntityManager;
            try
            {
                foreach ((Entity userEntity, (Entity previous, int territory, double expiresAt)) in dungeonSpawnChecks)
                {
                    // A check is dropped once its expiry passes (one set at 100 seconds ends after
                    // 160) or when the user entity no longer has a User.
                    if (world.Time.ElapsedTime > expiresAt
                        || !manager.TryGetComponentData(userEntity, out User user))
                    {
                        resolvedSpawnChecks.Add(userEntity);
                        continue;
                    }
                    Entity spawned = user.LocalCharacter.GetEntityOnServer();
                    // Waits while the user still points at the old character, at a character of
                    // another user, or at a dead one.
                    if (spawned == previous || !manager.TryGetComponentData(spawned, out PlayerCharacter character)
                        || character.UserEntity != userEntity || !manager.TryGetComponentData(spawned, out Health health)
                        || health.IsDead)
                    {
                        continue;
                    }
                    if (!manager.TryGetComponentData(spawned, out Translation position))
                    {
                        continue;
                    }
                    float3 destination = DungeonRespawnPoints[territory];
                    // distancesq compares squared distance, so 9 means more than 3 units away: at
                    // 4 units the value is 16 and the character is moved; at 2 units it is 4 and
                    // it is not.
                    if (math.distancesq(position.Value, destination) > 9f)
                    {
                        // Besides Translation, the last-position components are set to the same
                        // point and velocity is zeroed when those components exist.
                        manager.SetComponentData(spawned, new Translation { Value = destination });
                        if (manager.HasComponent<LastTranslation>(spawned))
                        {
                            manager.SetComponentData(spawned, new LastTranslation { Value = destination });
                        }
                        if (manager.HasComponent<PlayerLastValidPosition>(spawned))
                        {
                            manager.SetComponentData(spawned, new PlayerLastValidPosition { LastValidPosition = destination });
                        }
                        if (manager.HasComponent<Velocity>(spawned))
                        {
                            manager.SetComponentData(spawned, new Velocity());
                        }
                        log.LogInfo($"DG_RESPAWN_CORRIGIDO terreno={territory} jogador={spawned} origem={position.Value} destino={destination}");
                    }
                    // Reached both after a move and when the character is already close; in either
                    // case the check is finished.
                    resolvedSpawnChecks.Add(userEntity);
                }
            }
            catch (Exception ex)
            {
                log.LogWarning($"DG_RESPAWN_VALIDACAO_ERRO {ex.Message}");
            }
            finally
            {
                // Removal happens after enumeration and also runs when an exception stopped the
                // loop.
                foreach (Entity userEntity in resolvedSpawnChecks)
                {
                    dungeonSpawnChecks.Remove(userEntity);
                }
                resolvedSpawnChecks.Clear();
            }
        }
        /// <summary>
        /// A position counts as dungeon when TryResolvePlot succeeds for it and that plot index has
        /// a layout with at least one marker.
        /// </summary>
        private bool TryGetDungeonTerritory(float3 position, out int territory)
        {
            territory = 0;
            if (objectSpawn?.GetValue(null) is not object plots
                || ReadDungeonLayouts() is not IDictionary layouts)
            {
                return false;
            }
            // Reflection writes out parameters back into args: after the call, args[1] holds the
            // plot and args[2] the plot index.
            object[] args = { position, null, 0 };
            if (resolvePlot?.Invoke(plots, args) is not true || args[2] is not int index
                || !HasDungeonMarkers(layouts, index))
            {
                return false;
            }
            territory = index;
            return true;
        }
        /// <summary>
        /// Follows Events, then its non-public _file, then Layouts; any missing link gives null.
        /// </summary>
        private IDictionary ReadDungeonLayouts()
        {
            object events = castleEvents?.GetValue(null);
            object file = events is null ? null : castleEventFile?.GetValue(events);
            return file is null ? null : castleLayouts?.GetValue(file) as IDictionary;
        }
        private bool HasDungeonMarkers(IDictionary layouts, int territory)
        {
            // Layouts are keyed by the territory index as an invariant-culture string, so 86
            // becomes "86".
            object layout = layouts[territory.ToString(CultureInfo.InvariantCulture)];
            if (layout is null || layoutGroups?.GetValue(layout) is not IList groups)
            {
                return false;
            }
            foreach (object group in groups)
            {
                // One group with a non-empty marker list is enough.
                if (groupMarkers?.GetValue(group) is IList markers && markers.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }
        private void ProtectDeathInventory(OnDeathSystem system)
        {
            if (system.World.Name != "Server")
            {
                return;
            }
            NativeList<Entity> items = system._DropInventoryOnDeathEntities;
            if (items.Length == 0)
            {
                return;
            }
            try
            {
                EntityManager manager = system.EntityManager;
                // Walks backwards so RemoveAt does not shift entries that have not been visited
                // yet.
                for (int index = items.Length - 1; index >= 0; index--)
                {
                    Entity player = items[index];
                    if (!manager.HasComponent<PlayerCharacter>(player)
                        || !manager.TryGetComponentData(player, out Translation position)
                        || !TryGetDungeonTerritory(position.Value, out int territory))
                    {
                        continue;
                    }
                    // Taking the player out of the drop list preserves the inventory in any
                    // dungeon territory; only territories with a respawn point also record the
                    // death.
                    items.RemoveAt(index);
                    if (DungeonRespawnPoints.ContainsKey(territory))
                    {
                        UseDeathWorld(system.World);
                        dungeonDeaths.TryAdd(player, territory);
                    }
                    log.LogInfo($"DG_MORTE_INVENTARIO_PRESERVADO terreno={territory} jogador={player}");
                }
            }
            catch (Exception ex)
            {
                log.LogWarning($"DG_MORTE_INVENTARIO_ERRO {ex.Message}");
            }
        }

        /// <summary>
        /// Postfix on Breach: __0 is the tracked entry and __1 a position. One of the three room
        /// results is replaced with null when diagnostics reports that the tracked unit is at a
        /// Jade firing position.
        /// </summary>
        private static void AfterContainmentCheck(object __0, float3 __1, ref string __result)
        {
            if ((__result is "room" or "room-nofloor" or "storey") && active is { } scope && scope.trackedUnit?.GetValue(__0) is Entity unit
                && (scope.diagnostics?.IsJadeFiringPosition(unit, __1) ?? false))
            {
                __result = null;
            }
        }

        /// <summary>
        /// Prefix on EnqueueAt bound by position: __0 is the spawn position by reference, __2 the
        /// prefab id, __7 the tag and __9 a flag. Only the Jade spawn with tag ev107:jade and the
        /// flag set is adjusted.
        /// </summary>
        private static void BeforeEnqueue(ref float3 __0, int __2, string __7, bool __9)
        {
            if (__2 == JadeSpawn && __7 == $"ev{HunterTerritory}:jade" && __9
                && active is { } scope)
            {
                scope.ResolveJadeSpawn(ref __0);
            }
        }

        /// <summary>
        /// Leaves the position as it is unless it lies in the HunterTerritory plot without a floor
        /// room; then it moves it to JadeEncounter.RoomAnchor, provided the anchor has a room.
        /// </summary>
        private void ResolveJadeSpawn(ref float3 position)
        {
            object service = objectSpawn?.GetValue(null);
            if (service is null)
            {
                return;
            }
            // TryResolvePlot fills routeArgs[1] with the plot and routeArgs[2] with its index.
            object[] routeArgs = [position, null, 0];
            if (resolvePlot?.Invoke(service, routeArgs) is not true || routeArgs[2] is not HunterTerritory)
            {
                return;
            }
            // TryFloorAt takes the plot and a position, and writes the floor into roomArgs[2].
            object[] roomArgs = [routeArgs[1], position, null];
            if (floorAt?.Invoke(null, roomArgs) is true && floorRoom?.GetValue(roomArgs[2]) is Entity positionRoom
                && positionRoom != Entity.Null)
            {
                return;
            }
            // roomArgs is reused with only the position replaced; if the anchor has no room
            // either, the position stays unchanged.
            roomArgs[1] = JadeEncounter.RoomAnchor;
            if (floorAt?.Invoke(null, roomArgs) is true && floorRoom?.GetValue(roomArgs[2]) is Entity anchorRoom
                && anchorRoom != Entity.Null)
            {
                position = JadeEncounter.RoomAnchor;
            }
        }

        /// <summary>
        /// Runs before Spawn, so the order already carries the faction when the unit is created.
        /// </summary>
        private void AssignFaction(object order)
        {
            if (factionFromField?.FieldType == typeof(int) && tagField.GetValue(order) is string tag && holyGroups.Contains(tag))
            {
                factionFromField.SetValue(order, HolySpiritFaction);
            }
        }

        /// <summary>
        /// Postfix on Spawn: __result is the created entity, and a null entity leaves nothing to
        /// register.
        /// </summary>
        private static void AfterSpawn(object __0, Entity __result)
        {
            if (active is not { } scope || __result == Entity.Null)
            {
                return;
            }
            scope.Register(__0, __result);
        }

        /// <summary>
        /// Runs a fixed sequence of independent checks, and one unit can match more than one of
        /// them, for example a holy tag and a boss.
        /// </summary>
        private void Register(object order, Entity unit)
        {
            try
            {
                // Needs the tag, the prefab id and the server world; if any is missing,
                // registration ends without a log entry.
                if (tagField?.GetValue(order) is not string group || prefabField?.GetValue(order) is not int id || serverWorld?.GetValue(null) is not World world)
                {
                    return;
                }
                if (holyGroups.Contains(group))
                {
                    diagnostics?.RegisterHolyUnit(world, unit);
                    SacredFinalGate.Register(unit, group);
                }
                // Paladin registration also needs the castle and room of the order, taken from
                // TryRoom.
                if (id == HolySpiritFaction && paladinGroups.Contains(group) && TryRoom(order, out var paladinCastle, out var paladinRoom))
                {
                    diagnostics?.RegisterPaladin(world, unit, group, paladinCastle, paladinRoom, floorAt, floorRoom);
                }
                // Everything below runs only for orders flagged as boss, including the angel,
                // Tristan, Belmont, Cristina and Jade cases.
                if (bossField?.GetValue(order) is not true)
                {
                    return;
                }
                // Vanilla means the tag is in bossGroups and the prefab id equals the expected
                // spawn.
                bool vanilla = bossGroups.TryGetValue(group, out var expected) && id == expected.Spawn;
                // With dungeonBossHealth 0, a vanilla boss with expected health 5000 gets 5000 and
                // a non-vanilla boss gets 0; with dungeonBossHealth 8000, every boss starts at
                // 8000.
                int health = dungeonBossHealth > 0 ? dungeonBossHealth : (vanilla ? expected.Health : 0);
                // Dungeon boss registration requires the tag to start with the order's territory:
                // index 86 needs a tag beginning with ev86:.
                if (plotIndexField?.GetValue(order) is int index && index >= 0
                    && group.StartsWith("ev" + index.ToString(CultureInfo.InvariantCulture) + ":", StringComparison.Ordinal))
                {
                    // The multiplier applies only with an override and only to units without
                    // VBloodUnit: 8000 times 1.5 rounds to 12000.
                    if (dungeonBossHealth > 0 && npcHealthMultiplier > 1)
                    {
                        EntityManager manager = world.EntityManager;
                        if (!manager.HasComponent<VBloodUnit>(unit))
                        {
                            health = (int)Math.Round((double)health * npcHealthMultiplier);
                        }
                    }
                    MeredithBeam beam = null;
                    DungeonRoomAttempt retry = null;
                    // Without a room, beam and retry stay null; diagnostics receives them either
                    // way.
                    if (TryRoom(order, out var castle, out var room))
                    {
                        if (vanilla && id == MeredithSpawn)
                        {
                            beam = new MeredithBeam(log, castle, room, floorAt, floorRoom);
                        }
                        if (spawnPosition?.GetValue(order) is float3 origin)
                        {
                            retry = new DungeonRoomAttempt(castle, room, floorAt, floorRoom, origin);
                        }
                    }
                    diagnostics?.RegisterDungeonBoss(world, unit, group, health, dungeonBossLevel, vanilla && id == VincentSpawn, beam, retry);
                    // Only vanilla bosses get phase protection and reward chest tracking.
                    if (vanilla)
                    {
                        diagnostics?.RegisterPhaseProtection(unit, group, id);
                        DungeonRewardChests.Track(unit, group);
                    }
                }
                // The angel transition is disabled even when no room is found; only the encounter
                // registration needs a room.
                if (id == FallenAngelSpawn && group == angelGroup)
                {
                    bool disabled = AngelWave.DisableFallenAngelTransition(world.EntityManager, unit);
                    log.LogInfo($"ANJO_TRANSIÇÃO chefe={unit} invocação_anjocaído_desativada={disabled}");
                    if (TryRoom(order, out var angelCastle, out var angelRoom))
                    {
                        diagnostics?.RegisterAngel(world, unit, new AngelWave(log, angelCastle, angelRoom, floorAt, floorRoom));
                    }
                }
                // Tristan is registered only when the spawn height is within 1 of 5, so y 5.8
                // passes and y 6.2 does not.
                if (tristanTerritory > 0 && id == TristanSpawn && group == $"ev{tristanTerritory}:tristan"
                    && TryRoom(order, out var tristanCastle, out var tristanRoom)
                    && spawnPosition?.GetValue(order) is float3 tristanOrigin
                    && Math.Abs(tristanOrigin.y - 5f) <= 1f)
                {
                    diagnostics?.RegisterTristan(world, unit, new TristanEncounter(log, tristanCastle, tristanRoom, floorAt, floorRoom, tristanOrigin));
                }
                // Belmont needs a spawn height within 1.5 of 20, and uses the All method and
                // Position property found next to the floor helpers.
                if (id == BelmontSpawn
                    && group == "ev107:belmont"
                    && TryRoom(order, out var belmontCastle, out var belmontRoom)
                    && spawnPosition?.GetValue(order) is float3 belmontOrigin
                    && Math.Abs(belmontOrigin.y - 20f) <= 1.5f
                    && floorAt.DeclaringType?.GetMethod("All") is MethodInfo belmontFloors
                    && floorRoom.DeclaringType?.GetProperty("Position") is PropertyInfo belmontPosition)
                {
                    diagnostics?.RegisterBelmont(world, unit, new BelmontEncounter(log, belmontCastle, belmontRoom, belmontFloors, floorRoom, belmontPosition, belmontOrigin));
                }
                // Cristina has no height check but needs the same floor helpers as Belmont.
                if (id == CristinaSpawn
                    && group == "ev86:cristina"
                    && TryRoom(order, out var cristinaCastle, out var cristinaRoom)
                    && spawnPosition?.GetValue(order) is float3 cristinaOrigin
                    && floorAt.DeclaringType?.GetMethod("All") is MethodInfo cristinaFloors
                    && floorRoom.DeclaringType?.GetProperty("Position") is PropertyInfo cristinaPosition)
                {
                    diagnostics?.RegisterCristina(world, unit, new CristinaEncounter(log, cristinaCastle, cristinaRoom, cristinaFloors, floorRoom, cristinaPosition, cristinaOrigin));
                }
                // Jade is handled only when the containment hook could be installed.
                if (id == JadeSpawn && group == "ev107:jade"
                    && containmentBreach is not null && trackedUnit is not null
                    && TryRoom(order, out var jadeCastle, out var jadeRoom)
                    && spawnPosition?.GetValue(order) is float3 jadeOrigin)
                {
                    var jade = new JadeEncounter(log, jadeCastle, jadeRoom, floorAt, floorRoom, JadeEncounter.GroundPosition);
                    // If the unit can be placed at the arena center, the order's Spot is
                    // overwritten with the ground position; otherwise a new encounter is built
                    // around the original spawn point.
                    if (jade.TryPlaceAtArenaCenter(world, unit))
                    {
                        spawnPosition.SetValue(order, JadeEncounter.GroundPosition);
                        log.LogInfo($"JADE_SPAWN_PISO origem_substituida={JadeEncounter.GroundPosition}");
                    }
                    else
                    {
                        jade = new JadeEncounter(log, jadeCastle, jadeRoom, floorAt, floorRoom, jadeOrigin);
                        log.LogWarning($"JADE_SPAWN_PISO centro sem piso livre; mantido {jadeOrigin}");
                    }
                    diagnostics?.RegisterJade(world, unit, jade);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the full exception, and the unit stays spawned
                // without any further registration.
                log.LogError($"Falha ao identificar o chefe da dungeon: {ex}");
            }
        }

        /// <summary>
        /// Both the order's Heart entity and its Contain.Room entity must be non-null, and floorAt
        /// and floorRoom must exist; when the result is false, both outputs are Entity.Null.
        /// </summary>
        private bool TryRoom(object order, out Entity castle, out Entity room)
        {
            castle = Entity.Null;
            room = Entity.Null;
            if (heart?.GetValue(order) is not Entity c || c == Entity.Null || containment?.GetValue(order) is not { } cage
                || containedRoom?.GetValue(cage) is not Entity r || r == Entity.Null || floorAt is null || floorRoom is null)
            {
                return false;
            }
            castle = c;
            room = r;
            return true;
        }
    }
}
