/*
 * Fills dungeon reward chests for castle events run by the Uriel plugin, whose services it binds
 * to by reflection and patches with Harmony. When a run starts on territory 11, 86 or 107, the
 * matching chest is cleared of its reward items. The chest is then refilled to exact amounts: for
 * 86 and 107 when the tracked boss dies, and for 11 when the run completes with all three tracked
 * bosses dead. Run state lives on the single static instance `current` and is fed by Track and the
 * three patched methods. Observe retries territory ids listed in a config string and saves
 * whichever still fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using System.Reflection;

namespace WolfDashMechanic;

/// <summary>
/// Owns both the live run hooks and the pending-reward retries; only the instance stored in
/// `current` is ever used by the hooks.
/// </summary>
internal sealed class DungeonRewardChests
{
    private readonly ManualLogSource logger;
    /// <summary>
    /// Reflection handles resolved in Patch: the service's `_runs` dictionary, a run's `Heart`
    /// entity field and the static `Server` world property.
    /// </summary>
    private readonly FieldInfo runsField;
    private readonly FieldInfo heartField;
    private readonly PropertyInfo serverProperty;
    private readonly ConfigEntry<string> recoveryEntry;
    /// <summary>
    /// Only entities with this prefab are considered as reward chests by FindChest.
    /// </summary>
    private static readonly PrefabGUID ChestPrefab = new(-198459384);
    /// <summary>
    /// Arguments are territory, castle heart tile X/Y, chest tile X/Y and the chest's floor height
    /// used with a tolerance of one unit.
    /// </summary>
    private static readonly ChestLocation MeredithChest = new(11, 2355, 3005, 2355, 3042, 25);
    private static readonly ChestLocation AngelChest = new(86, 3395, 4985, 3312, 5024, 10);
    private static readonly ChestLocation BelmontChest = new(107, 4174, 5445, 4151, 5465, 20);
    /// <summary>
    /// The first entry has no built-in GUID, so its GUID comes from hashing its id string.
    /// </summary>
    private static readonly Reward[] MeredithRewards =
    {
        new("viva.adg.selo-da-arqueira", 150),
        new("Item_Ingredient_ShadowWeave", 3, -1458997116),
        new("Item_Ingredient_BatLeather", 3, -1886460367),
        new("Item_BloodEssence_T03_Primal", 1, 1566989408)
    };
    private static readonly Reward[] AngelRewards =
    {
        new("viva.fortaleza.selo-do-anjo-divino", 150),
        new("Item_Ingredient_Mineral_GoldBar", 4, -1027710236),
        new("Item_Ingredient_RadiumAlloy", 4, 2116142390),
        new("Item_Ingredient_PowerCore", 1, -1190647720)
    };
    private static readonly Reward[] BelmontRewards =
    {
        new("viva.cacadores.selo-do-belmont", 150),
        new("Item_Ingredient_Mineral_DarkSilverBar", 5, -762000259),
        new("Item_Ingredient_BloodCrystal", 5, -1913156733),
        new("Item_Ingredient_Emberglass", 2, -1715039285)
    };
    /// <summary>
    /// Extra Meredith-only reward, granted with probability OnyxTearChance on completion.
    /// </summary>
    private static readonly Reward OnyxTear = new("Item_Ingredient_OnyxTear", 1, -651878258);
    internal const string ArcherSealId = "viva.adg.selo-da-arqueira";
    private const string AngelGroup = "ev86:anjo_divino";
    private const double OnyxTearChance = 0.4;
    /// <summary>
    /// Set by Patch and cleared by Unbind; every static hook does nothing while it is null.
    /// </summary>
    private static DungeonRewardChests? current;
    private readonly bool meredithEnabled;
    /// <summary>
    /// Maps each of the three territory 11 boss groups to its spawned entity; filled only while
    /// activeRun is set.
    /// </summary>
    private readonly Dictionary<string, Entity> bosses = new(StringComparer.Ordinal);
    /// <summary>
    /// Tracked Meredith bosses seen in a death event, so they still count as dead after their
    /// entity loses its Health data.
    /// </summary>
    private readonly HashSet<Entity> defeated = new();
    private readonly BossChest[] bossChests;
    /// <summary>
    /// Run object for territory 11, compared by reference to tell a new run from a repeated call.
    /// </summary>
    private object? activeRun;
    /// <summary>
    /// World elapsed time in seconds before which Observe skips recovery; starts at zero so the
    /// first eligible frame tries at once.
    /// </summary>
    private double nextRecoveryAttempt;
    /// <summary>
    /// Onyx roll for a recovered territory 11 chest, drawn on the first attempt and reused on every
    /// retry so retries don't reroll it.
    /// </summary>
    private bool? recoveryOnyx;

    public DungeonRewardChests(
        ManualLogSource log,
        FieldInfo runs,
        FieldInfo heart,
        PropertyInfo server,
        bool enableMeredith,
        ConfigEntry<string> recovery)
    {
        logger = log;
        runsField = runs;
        heartField = heart;
        serverProperty = server;
        recoveryEntry = recovery;
        meredithEnabled = enableMeredith;
        bossChests = new[]
        {
            new BossChest(AngelGroup, AngelChest, AngelRewards),
            new BossChest("ev107:belmont", BelmontChest, BelmontRewards)
        };
    }

    /// <summary>
    /// Resolves each Uriel member by name and type; if any is absent or has an unexpected type, it
    /// logs a warning and installs no patch and no instance.
    /// </summary>
    internal static void Patch(Harmony harmony, ManualLogSource log, bool enableMeredith, ConfigEntry<string> recovery)
    {
        Assembly? uriel = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "Uriel");
        Type? type = uriel?.GetType("Uriel.Services.CastleEventService");
        Type? run = type == null ? null : AccessTools.Inner(type, "Run");
        MethodInfo? start = type == null ? null : AccessTools.DeclaredMethod(type, "StartRun");
        MethodInfo? record = type == null ? null : AccessTools.DeclaredMethod(type, "Record");
        Type? units = uriel?.GetType("Uriel.Services.UnitSpawnService");
        MethodInfo? deaths = units == null ? null : AccessTools.DeclaredMethod(units, "HandleDeaths", new[] { typeof(NativeArray<DeathEvent>) });
        FieldInfo? runs = type == null ? null : AccessTools.Field(type, "_runs");
        FieldInfo? heart = run?.GetField("Heart");
        PropertyInfo? server = uriel?.GetType("Uriel.Core")?.GetProperty("Server");
        // The field and property types are checked because later code casts `Heart` to Entity and
        // `Server` to World.
        if (start == null || record == null || deaths == null || runs == null
            || heart?.FieldType != typeof(Entity) || server?.PropertyType != typeof(World))
        {
            log.LogWarning("BAUS_DG: não foi possível vincular os baús à versão instalada do Uriel.");
            return;
        }

        // The instance must exist before the patches go in, since the hooks read `current` on
        // their first call.
        current = new DungeonRewardChests(log, runs, heart, server, enableMeredith, recovery);
        harmony.Patch(start, postfix: Hook(nameof(AfterStart)));
        harmony.Patch(record, postfix: Hook(nameof(AfterRecord)));
        // A prefix, so deaths are recorded before Uriel processes them.
        harmony.Patch(deaths, prefix: Hook(nameof(BeforeDeaths)));
    }

    private static HarmonyMethod Hook(string method)
    {
        return new HarmonyMethod(typeof(DungeonRewardChests), method);
    }

    internal static void Unbind()
    {
        current = null;
    }

    /// <summary>
    /// Meant to be called with each world; acts only on the server world after bootstrap, when the
    /// recovery string is non-blank and the five-second wait has passed.
    /// </summary>
    internal static void Observe(World world)
    {
        if (current is { } chests && world.Name == "Server" && !string.IsNullOrWhiteSpace(chests.RecoveryValue)
            && world.Time.ElapsedTime >= chests.nextRecoveryAttempt && world.GetExistingSystemManaged<ServerBootstrapSystem>()?.ServerIsInitialized == true)
        {
            // The next attempt is scheduled before trying, so a throwing attempt still waits five
            // seconds instead of retrying every frame.
            chests.nextRecoveryAttempt = world.Time.ElapsedTime + 5;
            try
            {
                chests.RestorePendingRewards(world);
            }
            catch (Exception error)
            {
                chests.LogRecoveryError(error);
            }
        }
    }

    private string? RecoveryValue => recoveryEntry.Value;

    private void LogRecoveryError(Exception error)
    {
        logger.LogWarning($"BAUS_DG_RESTITUICAO: {error.Message}.");
    }
    private readonly record struct ChestLocation(int Territory, int HeartX, int HeartY, int TileX, int TileY, float Height);
    /// <summary>
    /// BuiltInGuid left at its default of zero means the GUID is derived from Id.
    /// </summary>
    private readonly record struct Reward(string Id, int Amount, int BuiltInGuid = default)
    {
        internal PrefabGUID Guid => new(BuiltInGuid != default ? BuiltInGuid : PrefabGUID.CalculateGuidHash(Id));
    }
    /// <summary>
    /// Reads the recovery string as territory ids, such as "86, 11,x", and fills each listed chest
    /// as completed. Ids still pending are written back, and unknown ids like "x" are dropped.
    /// </summary>
    private void RestorePendingRewards(World world)
    {
        string[] values = RecoveryValue!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<string> pending = new(values.Length);
        foreach (string value in values)
        {
            // Only the three configured territories are handled; anything else is not carried into
            // the saved string.
            if (value is not ("11" or "86" or "107"))
            {
                continue;
            }

            ChestLocation location = value == "11" ? MeredithChest : value == "86" ? AngelChest : BelmontChest;
            Reward[] rewards = value == "11" ? MeredithRewards : value == "86" ? AngelRewards : BelmontRewards;
            // Ids whose event run is currently active are deferred so recovery does not race the
            // run's own clear and fill.
            if (value == "11" && activeRun != null || bossChests.Any(entry => entry.Location == location && entry.Run != null))
            {
                pending.Add(value);
                continue;
            }

            Entity castle = FindCastle(world.EntityManager, location);
            // A missing castle or failed fill keeps the id pending for the next five-second
            // attempt; for non-Meredith ids the onyx argument is null and unused.
            if (castle == Entity.Null || !FillChest(world, castle, location, rewards, true, value == "11" ? recoveryOnyx ??= Random.Shared.NextDouble() < OnyxTearChance : default(bool?)))
            {
                pending.Add(value);
                continue;
            }

            logger.LogInfo($"BAUS_DG_RESTITUIDO plot={value}");
        }

        // The config is saved only when the list changed, e.g. "86,11" shrinking to "11" after
        // territory 86 succeeds.
        string recovery = string.Join(",", pending);
        if (recovery != RecoveryValue)
        {
            recoveryEntry.Value = recovery;
            recoveryEntry.ConfigFile.Save();
        }
    }

    /// <summary>
    /// Returns the first castle heart whose tile equals the location's heart tile, including
    /// disabled and spawning ones, or Entity.Null if none matches.
    /// </summary>
    private static Entity FindCastle(EntityManager manager, ChestLocation location)
    {
        using var castles = manager.CreateEntityQuery(new EntityQueryDesc
        {
            Options = EntityQueryOptions.IncludeDisabled | EntityQueryOptions.IncludeSpawnTag,
            All = new[] { ComponentType.ReadOnly<CastleHeart>(), ComponentType.ReadOnly<TilePosition>() }
        });
        using var entities = castles.ToEntityArray(Allocator.Temp);
        foreach (Entity castle in entities)
        {
            global::Unity.Mathematics.int2 tile = manager.GetComponentData<TilePosition>(castle).Tile;
            if (tile.x == location.HeartX && tile.y == location.HeartY)
            {
                return castle;
            }
        }

        return Entity.Null;
    }

    /// <summary>
    /// Records a spawned boss entity by group, but only for runs already started, so bosses spawned
    /// outside a run are ignored.
    /// </summary>
    internal static void Track(Entity boss, string group)
    {
        if (current is { } chests)
        {
            // Overwrites any previous entity for the same group, keeping one entry per group;
            // AllBossesDefeated relies on exactly three.
            if (chests.activeRun != null && group is "ev11:loboalfa" or "ev11:kriig" or "ev11:meredith")
            {
                chests.bosses[group] = boss;
            }

            // Group and territory must both match an active boss chest before its boss is set.
            foreach (BossChest entry in chests.bossChests)
            {
                if (entry.Run != null && group == entry.Group)
                {
                    entry.Boss = boss;
                }
            }
        }
    }

    /// <summary>
    /// Harmony passes the first argument of HandleDeaths as `__0`.
    /// </summary>
    private static void BeforeDeaths(NativeArray<DeathEvent> __0)
    {
        // Skips the loop when no Meredith boss is tracked and every boss chest either has no boss
        // yet or was already rewarded.
        if (current is not { } chests || chests.bosses.Count == 0 && chests.bossChests.All(entry => entry.Boss == Entity.Null || entry.Rewarded))
        {
            return;
        }

        foreach (DeathEvent death in __0)
        {
            if (chests.bosses.ContainsValue(death.Died))
            {
                chests.defeated.Add(death.Died);
            }

            foreach (BossChest entry in chests.bossChests)
            {
                // Rewarded is set before filling, so a second death event for the same boss never
                // fills twice, even if the fill failed.
                if (entry.Run is { } run && !entry.Rewarded && entry.Boss != Entity.Null && death.Died == entry.Boss)
                {
                    entry.Rewarded = true;
                    chests.UpdateInventory(run, entry.Location, entry.Rewards, true);
                }
            }
        }
    }

    /// <summary>
    /// Returns the run stored under the territory key, or null when the dictionary lacks that key
    /// or the field is not an IDictionary.
    /// </summary>
    private object? FindRun(object service, int territory)
    {
        return (runsField.GetValue(service) as System.Collections.IDictionary)?[territory];
    }

    /// <summary>
    /// Runs after each StartRun call and scans every tracked territory, because the call itself is
    /// not matched to one territory.
    /// </summary>
    private static void AfterStart(object __instance)
    {
        if (current is not { } chests)
        {
            return;
        }

        foreach (BossChest entry in chests.bossChests)
        {
            object? run = chests.FindRun(__instance, entry.Location.Territory);
            // A run already seen is skipped, so repeated StartRun calls don't reset a chest
            // mid-run.
            if (run != null && run != entry.Run)
            {
                entry.Run = run;
                entry.Boss = Entity.Null;
                entry.Rewarded = false;
                // Passing completed=false sets every reward target to zero, emptying the chest of
                // reward items at the run's start.
                chests.UpdateInventory(run, entry.Location, entry.Rewards, false);
            }
        }

        if (chests.meredithEnabled)
        {
            object? meredith = chests.FindRun(__instance, MeredithChest.Territory);
            if (meredith != null && meredith != chests.activeRun)
            {
                chests.activeRun = meredith;
                chests.bosses.Clear();
                chests.defeated.Clear();
                chests.UpdateInventory(meredith, MeredithChest, MeredithRewards, false);
            }
        }
    }

    /// <summary>
    /// `__0` is the run being recorded and `__1` its outcome; only "complete" can reward territory
    /// 11.
    /// </summary>
    private static void AfterRecord(object __0, string __1)
    {
        if (current is not { } chests)
        {
            return;
        }

        // Boss chest runs end here whatever the outcome; their reward was already given on the
        // boss's death.
        foreach (BossChest entry in chests.bossChests.Where(value => value.Run == __0))
        {
            entry.Run = null;
            entry.Boss = Entity.Null;
        }

        if (chests.activeRun != __0)
        {
            return;
        }

        chests.activeRun = null;
        if (__1 == "complete" && chests.AllBossesDefeated())
        {
            chests.UpdateInventory(__0, MeredithChest, MeredithRewards, true);
        }

        chests.bosses.Clear();
        chests.defeated.Clear();
    }

    private bool AllBossesDefeated()
    {
        // Requires all three groups to have been tracked; with two tracked bosses the run earns
        // nothing.
        if (bosses.Count != 3 || serverProperty.GetValue(null) is not World { IsCreated: true } world)
        {
            return false;
        }

        EntityManager manager = world.EntityManager;
        foreach (Entity boss in bosses.Values)
        {
            // A boss counts as dead if seen in a death event or if its Health reports dead; an
            // entity without Health that was never seen blocks the reward.
            if (!defeated.Contains(boss) && (!manager.TryGetComponentData(boss, out Health health) || !health.IsDead))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Resolves the server world and the run's castle heart, then fills; if either lookup fails,
    /// nothing happens and no warning is logged.
    /// </summary>
    private void UpdateInventory(object run, ChestLocation location, Reward[] guaranteedRewards, bool completed)
    {
        if (serverProperty.GetValue(null) is World { IsCreated: true } world
            && heartField.GetValue(run) is Entity castle)
        {
            FillChest(world, castle, location, guaranteedRewards, completed);
        }
    }

    /// <summary>
    /// Makes the chest hold exactly each reward amount, or zero of each when not completed. It
    /// returns false after logging any failure, and that result decides whether recovery keeps the
    /// id.
    /// </summary>
    private bool FillChest(World world, Entity castle, ChestLocation location, Reward[] guaranteedRewards, bool completed, bool? recoveryOnyx = null)
    {
        try
        {
            EntityManager manager = world.EntityManager;
            if (!InventoryUtilities.TryGetInventoryEntity(manager, FindChest(manager, castle, location), out Entity chest)
                || !manager.HasBuffer<InventoryBuffer>(chest))
            {
                throw new InvalidOperationException("inventário do baú cadastrado indisponível");
            }

            var prefabLookup = PrefabCollectionSystem.GetPrefabLookupMap(world);
            bool isMeredith = location == MeredithChest;
            // Territory 11 gets one more slot, at the end, for the onyx reward.
            var rewards = new (string Id, PrefabGUID Guid, int Amount)[guaranteedRewards.Length + (isMeredith ? 1 : 0)];
            for (int i = 0; i < guaranteedRewards.Length; i++)
            {
                Reward reward = guaranteedRewards[i];
                rewards[i] = (reward.Id, reward.Guid, completed ? reward.Amount : 0);
            }

            if (isMeredith)
            {
                // A supplied recovery roll replaces a fresh 40% draw; when not completed the onyx
                // target is always zero.
                bool onyx = completed && (recoveryOnyx ?? Random.Shared.NextDouble() < OnyxTearChance);
                rewards[^1] = (OnyxTear.Id, OnyxTear.Guid, onyx ? OnyxTear.Amount : 0);
            }

            // Every reward item is checked before any change, so an unknown item aborts without
            // the chest having been touched.
            foreach ((string id, PrefabGUID guid, int amount) in rewards)
            {
                if (!prefabLookup.GuidToEntityMap.TryGetValue(guid, out Entity prefab) || !manager.HasComponent<ItemData>(prefab))
                {
                    throw new InvalidOperationException("item da recompensa indisponível: " + id);
                }
            }

            foreach ((string id, PrefabGUID guid, int amount) in rewards)
            {
                // Example: target 150 with 170 in the chest removes 20; a zero target removes all
                // 170.
                int surplus = Count(manager, chest, guid) - amount;
                if (surplus > 0 && !InventoryUtilitiesServer.TryRemoveItem(manager, chest, guid, surplus))
                {
                    throw new InvalidOperationException("falha ao limpar o restante de " + id);
                }
            }

            // For a start-of-run clear there is nothing to add.
            if (!completed)
            {
                return true;
            }

            ServerGameManager game = world.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
            foreach ((string id, PrefabGUID guid, int amount) in rewards)
            {
                // Example: 100 held against 150 asks the game to add 50, then the count is
                // rechecked.
                int missing = amount - Count(manager, chest, guid);
                if (missing > 0)
                {
                    game.TryAddInventoryItem(chest, guid, missing);
                }

                // The exact count is verified because adding can fall short when the chest is
                // full; earlier items may already be in place when this throws.
                if (Count(manager, chest, guid) != amount)
                {
                    throw new InvalidOperationException("baú sem espaço para completar a recompensa de " + id);
                }

                if (amount > 0)
                {
                    string logCode = isMeredith ? "ADG_SELOS_BAU" : location == AngelChest ? "ANJO_SELOS_BAU" : "BELMONT_SELOS_BAU";
                    logger.LogInfo($"{logCode} plot={location.Territory} item={guid.GuidHash} quantidade={amount}");
                }
            }

            return true;
        }
        catch (Exception error)
        {
            logger.LogWarning($"BAUS_DG plot={location.Territory}: {error.Message}.");
            return false;
        }
    }
    /// <summary>
    /// Sums every stack of the item, e.g. stacks of 100 and 50 give 150.
    /// </summary>
    private static int Count(EntityManager manager, Entity inventory, PrefabGUID guid)
    {
        int amount = 0;
        foreach (InventoryBuffer item in manager.GetBuffer<InventoryBuffer>(inventory, true))
        {
            if (item.ItemType == guid)
            {
                amount += item.Amount;
            }
        }

        return amount;
    }

    /// <summary>
    /// Throws unless exactly one chest prefab sits on the location's tile within one unit of its
    /// height, e.g. height 25 accepts 25.6 but not 26.5.
    /// </summary>
    private static Entity FindChest(EntityManager manager, Entity castle, ChestLocation location)
    {
        // The heart check guards against a run's Heart pointing at a castle other than the
        // configured one.
        if (!manager.TryGetComponentData(castle, out TilePosition heart)
            || heart.Tile.x != location.HeartX || heart.Tile.y != location.HeartY)
        {
            throw new InvalidOperationException("coração do castelo diverge do cadastro do baú");
        }

        using var chests = manager.CreateEntityQuery(new EntityQueryDesc
        {
            Options = EntityQueryOptions.IncludeDisabled,
            All = new[] { ComponentType.ReadOnly<InventoryOwner>(), ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<TilePosition>(), ComponentType.ReadOnly<Translation>() }
        });
        using var entities = chests.ToEntityArray(Allocator.Temp);
        Entity result = Entity.Null;
        foreach (Entity chest in entities)
        {
            if (manager.GetComponentData<PrefabGUID>(chest) != ChestPrefab)
            {
                continue;
            }
            global::Unity.Mathematics.int2 tile = manager.GetComponentData<TilePosition>(chest).Tile;
            if (tile.x == location.TileX && tile.y == location.TileY
                && MathF.Abs(manager.GetComponentData<Translation>(chest).Value.y - location.Height) <= 1)
            {
                // A second match throws rather than choosing between chests.
                if (result != Entity.Null)
                {
                    throw new InvalidOperationException("mais de um baú corresponde ao cadastro");
                }
                result = chest;
            }
        }
        if (result == Entity.Null)
        {
            throw new InvalidOperationException("baú não localizado no piso e bloco cadastrados");
        }

        return result;
    }

    /// <summary>
    /// Per-territory state for the single-boss chests; Run is non-null only between AfterStart and
    /// AfterRecord.
    /// </summary>
    private sealed class BossChest
    {
        internal readonly string Group;
        internal readonly ChestLocation Location;
        internal readonly Reward[] Rewards;
        internal object? Run;
        internal Entity Boss = Entity.Null;
        /// <summary>
        /// Reset to false only when a new run starts.
        /// </summary>
        internal bool Rewarded;

        public BossChest(string group, ChestLocation location, Reward[] rewards)
        {
            Group = group;
            Location = location;
            Rewards = rewards;
        }
    }
}
