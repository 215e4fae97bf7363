/*
 * Keeps an enchantment rank from 1 to 15 for each weapon instance and turns it into flat physical
 * and spell power. Patch finds another assembly's stat type, stat-merge method and refresh method
 * by reflection, loads the rank file, and installs AddWeaponStats as a Harmony prefix on the merge
 * method. The instance is stored in the static current only after all of that succeeds, and
 * AddWeaponStats and ReadChat do nothing while current is null. Chat commands reach Change, which
 * spends seals, raises the rank, saves the file and requests a stat reapply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace WolfDashMechanic;
internal sealed class WeaponEnchantments
{
    private const string Command = ".encantar";
    /// <summary>
    /// Each rank adds 6 to both powers, so +15 gives 90. Costs are indexed by the rank within its
    /// five-rank tier, so every tier repeats 50, 75, 100, 125, 150.
    /// </summary>
    private const int PowerPerRank = 6; internal const string AngelSealId = "viva.fortaleza.selo-do-anjo-divino"; internal const string BelmontSealId = "viva.cacadores.selo-do-belmont"; private const int RanksPerTier = 5, MaxRank = 15; private static readonly int[] TierCosts = [50, 75, 100, 125, 150];
    /// <summary>
    /// The hooks copy this into a local first, so an Unbind during a call cannot make it null
    /// halfway through.
    /// </summary>
    private static WeaponEnchantments current;
    private readonly ConstructorInfo statConstructor;
    private readonly ManualLogSource logger;
    /// <summary>
    /// The key is (weapon SequenceGUID hash, weapon prefab hash) and the value is the rank. A
    /// missing key means rank 0.
    /// </summary>
    private readonly Dictionary<(int, int), int> ranks;
    private string path; private MethodInfo refresh;
    public WeaponEnchantments(ManualLogSource log, string path, ConstructorInfo stat, MethodInfo refresh)
    {
        this.path = path; this.refresh = refresh; statConstructor = stat; logger = log; ranks = new();
    }
    /// <summary>
    /// If any reflected member is missing, Patch only logs a warning. If Load throws on a bad file
    /// line, the catch below runs instead. In both cases current stays null, and the feature is off
    /// instead of starting with no ranks.
    /// </summary>
    internal static void Patch(Harmony harmony, ManualLogSource log)
    {
        Assembly assembly = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "HexesAndSanguineSteel");
        Type service = assembly?.GetType("HexesAndSanguineSteel.CustomWeaponRuntimeOverrideService");
        Type player = assembly?.GetType("HexesAndSanguineSteel.PlayerSpellOverrideService");
        ConstructorInfo stat = assembly?.GetType("HexesAndSanguineSteel.CustomWeaponStatDef")?.GetConstructor([typeof(UnitStatType), typeof(ModificationType), typeof(AttributeCapType), typeof(float), typeof(float)]);
        MethodInfo method = service == null ? null : AccessTools.DeclaredMethod(service, "ApplyMergedStats");
        MethodInfo refresh = player == null ? null : AccessTools.DeclaredMethod(player, "QueueReapplyAllOnline", [typeof(string)]);
        if (stat == null || method == null || refresh == null) { log.LogWarning("ENCANTAMENTO: API de atributos do Hexes and Sanguine Steel não encontrada."); return; }
        try
        {
            var enchantments = new WeaponEnchantments(log, Path.Combine(Paths.ConfigPath, "viva-encantamentos.txt"), stat, refresh);
            enchantments.Load();
            // Closes the generic prefix over the reflected stat type, so that the list parameter's
            // element type is that type.
            MethodInfo append = AccessTools.DeclaredMethod(typeof(WeaponEnchantments), nameof(AddWeaponStats), null, null).MakeGenericMethod(stat.DeclaringType);
            harmony.Patch(method, new HarmonyMethod(append));
            // Published last, so the hooks never see an instance whose patch or data load failed.
            current = enchantments;
        }
        catch (Exception ex) { log.LogWarning($"ENCANTAMENTO: indisponível ({ex.Message})."); }
    }
    internal static void Unbind() => current = null;
    /// <summary>
    /// Harmony binds __0 and __1 to the patched method's first two arguments by position. Assigning
    /// the ref list makes the original merge see the extra stats. For example, rank 3 appends +18
    /// physical and +18 spell power.
    /// </summary>
    private static void AddWeaponStats<T>(Entity __0, ref IReadOnlyList<T> __1)
    {
        WeaponEnchantments enchantments = current; if (enchantments == null || enchantments.ranks.Count == 0) return;
        // Only the first created world named "Server" is used. Every path inside returns after it.
        foreach (World world in World.All) if (world.IsCreated && world.Name == "Server")
            {
                EntityManager manager = world.EntityManager;
                if (!manager.TryGetComponentData(__0, out Equipment equipment)) return;
                Entity weapon = equipment.WeaponSlot.SlotEntity.GetEntityOnServer();
                // A weapon with no SequenceGUID or no stored rank gets no bonus.
                if (!manager.TryGetComponentData(weapon, out SequenceGUID sequence) || !manager.TryGetComponentData(weapon, out PrefabGUID prefab) || !enchantments.ranks.TryGetValue((sequence.GuidHash, prefab.GuidHash), out var rank)) return;
                float power = rank * PowerPerRank;
                // The incoming list is read-only, so a copy with two extra slots replaces it.
                var all = new List<T>(__1.Count + 2); all.AddRange(__1);
                all.Add((T)enchantments.MakeStat(UnitStatType.PhysicalPower, power));
                all.Add((T)enchantments.MakeStat(UnitStatType.SpellPower, power));
                __1 = all;
                return;
            }
    }
    /// <summary>
    /// Builds a stat through the reflected five-parameter constructor, passing the arguments in
    /// that constructor's order.
    /// </summary>
    private object MakeStat(UnitStatType type, float power) => statConstructor.Invoke([type, ModificationType.AddToBase, unchecked((AttributeCapType)(-1)), power, 1f]);
    /// <summary>
    /// Scans this tick's chat events. Only command messages whose sender checks pass are answered
    /// and destroyed; every other message is left in place.
    /// </summary>
    internal static void ReadChat(ChatMessageSystem system)
    {
        WeaponEnchantments enchantments = current; if (enchantments == null || system.World.Name != "Server" || system.__query_661171423_0.IsEmptyIgnoreFilter) return;
        EntityManager manager = system.EntityManager;
        using NativeArray<Entity> messages = system.__query_661171423_0.ToEntityArray(Allocator.Temp);
        foreach (Entity entity in messages)
        {
            ChatMessageEvent chat = manager.GetComponentData<ChatMessageEvent>(entity);
            string text = chat.MessageText.ToString().Trim();
            // The whole trimmed text must match, ignoring case. Extra words or inner spaces do not
            // match.
            bool status = text.Equals(".encantar status", StringComparison.OrdinalIgnoreCase);
            if (status || text.Equals(Command, StringComparison.OrdinalIgnoreCase))
                if (manager.TryGetComponentData(entity, out FromCharacter from) &&
                    TristanEncounter.TryReadPlayerUser(manager, from.Character, out Entity user) &&
                    user == from.User)
                    try
                    {
                        string message = enchantments.Change(
                            system.World,
                            from.Character,
                            status);
                        FixedString512Bytes reply = new($"[Encantamento] {message}");
                        ServerChatUtils.SendSystemMessageToClient(
                            manager,
                            manager.GetComponentData<User>(user),
                            ref reply);
                    }
                    catch (Exception ex) 
                    { 
                        enchantments.logger.LogWarning($"ENCANTAMENTO: {ex}");
                    }
                    finally { manager.DestroyEntity(entity); }
        }
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the "_Shattered" exclusion applies only to the
    /// Unique variation branch. A name ending "_Legendary_T08" always passes.
    /// </summary>
    internal static bool IsEligible(string name) => name != null && name.StartsWith("Item_Weapon_", StringComparison.Ordinal) && (name.EndsWith("_Legendary_T08", StringComparison.Ordinal) || name.Contains("_Unique_T08_Variation", StringComparison.Ordinal) && !name.EndsWith("_Shattered", StringComparison.Ordinal));
    /// <summary>
    /// Checks run in this order: weapon and eligibility, max rank, status reply, alive and not
    /// casting, seal prefab and inventory, then enough seals. Only after all of them does Change
    /// spend seals and change state.
    /// </summary>
    internal string Change(World world, Entity player, bool status)
    {
        EntityManager manager = world.EntityManager;
        PrefabLookupMap prefabs = PrefabCollectionSystem.GetPrefabLookupMap(world);
        if (!WeaponSlots.TryReadWeapon(manager, prefabs, player, true, out Entity weapon, out PrefabGUID prefab, out _) || !IsEligible(prefabs.GetName(prefab))) return "Equipe uma arma ancestral épica ou lendária já restaurada.";
        // An instance id of 0 means the weapon has no SequenceGUID yet. Load never accepts 0, so
        // such a weapon reads as rank 0.
        int instance = manager.TryGetComponentData(weapon, out SequenceGUID sequence) ? sequence.GuidHash : 0;
        int current = ranks.GetValueOrDefault((instance, prefab.GuidHash));
        if (current >= MaxRank) return $"Arma +{current} (nível máximo). Bônus total: +{current * PowerPerRank} de poder físico e mágico.";
        (string material, string materialName) = current < 5 ? ("viva.adg.selo-da-arqueira", "Selos da Arqueira") : current < 10 ? (AngelSealId, "Selos do Anjo Divino") : (BelmontSealId, "Selos do Belmont");
        // Example: at current 7 the material is AngelSealId and the cost is TierCosts[7 % 5] =
        // TierCosts[2] = 100.
        int cost = TierCosts[current % RanksPerTier];
        if (status) return $"Arma +{current}. Bônus total: +{current * PowerPerRank} em cada poder. Próximo nível: {cost} {materialName}.";
        if (!manager.TryGetComponentData(player, out Health health) || health.IsDead || health.Value <= 0 || !manager.TryGetComponentData(player, out AbilityBar_Shared bar) || bar.IsCasting()) return "Termine a ação antes de encantar a arma.";
        Il2CppSystem.Nullable_Unboxed<int> slot = default;
        // The seal prefab is derived by hashing the material id string.
        var seal = new PrefabGUID(PrefabGUID.CalculateGuidHash(material));
        // The mapper is fetched here because the save-failure path needs it to give seals back.
        if (!prefabs.GuidToEntityMap.TryGetValue(seal, out _) || !InventoryUtilities.TryGetInventoryEntity(manager, player, out Entity inventory) || world.GetExistingSystemManaged<ServerScriptMapper>() is not { } mapper) return $"O inventário ou o material da melhoria está indisponível ({materialName}).";
        if (InventoryUtilities.GetItemAmount(manager, inventory, seal, slot) < cost) return $"Você precisa de {cost} {materialName} para chegar a +{current + 1}.";
        if (instance == 0)
        {
            // Draws a random nonzero id not already paired with this prefab. It is written onto
            // the weapon so that AddWeaponStats finds the same key later.
            do instance = Guid.NewGuid().GetHashCode(); while (instance == 0 || ranks.ContainsKey((instance, prefab.GuidHash)));
            if (manager.HasComponent<SequenceGUID>(weapon)) manager.SetComponentData(weapon, new SequenceGUID(instance));
            else manager.AddComponentData(weapon, new SequenceGUID(instance));
        }
        // Seals are removed before the rank changes, so a failed removal leaves the rank
        // untouched.
        if (!InventoryUtilitiesServer.TryRemoveItem(manager, inventory, seal, cost)) return "O jogo não conseguiu retirar os Selos do inventário.";
        var key = (instance, prefab.GuidHash);
        ranks[key] = current + 1;
        try { Save(); }
        catch (Exception ex)
        {
            // Rolls back to the previous state: the key is dropped when it was rank 0, otherwise
            // the old rank is restored. Then the seals are added back.
            if (current == 0) ranks.Remove(key); else ranks[key] = current;
            ServerGameManager server = mapper.GetServerGameManager();
            server.TryAddInventoryItem(inventory, seal, cost);
            logger.LogWarning($"ENCANTAMENTO: falha ao salvar {instance} ({ex.Message}).");
            return "Não foi possível salvar o encantamento. Confira os Selos devolvidos no inventário.";
        }
        // Invoked as a static method with materialName as its string argument. A failure is only
        // logged, because the rank is already saved.
        try { refresh.Invoke(null, [materialName]); }
        catch (Exception ex) { logger.LogWarning($"ENCANTAMENTO: atualização imediata de atributos falhou ({ex.Message})."); }
        logger.LogInfo($"ENCANTAMENTO_ARMA arma={prefab.GuidHash} instancia={instance} nivel={current + 1} custo={cost} material={material}");
        return $"Arma +{current + 1}. Bônus total: +{(current + 1) * PowerPerRank} de poder físico e mágico.";
    }
    /// <summary>
    /// Each line must be "instance prefab rank" as three invariant-culture integers separated by
    /// single spaces. Zero ids, a rank outside 1..15, a duplicate key or even a blank line throws.
    /// A missing file leaves ranks empty.
    /// </summary>
    private void Load()
    {
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadLines(path))
        {
            var parts = line.Split(' ');
            if (parts.Length != 3 || !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int instance) ||
                !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int prefab) ||
                !int.TryParse(parts[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ||
                instance == 0 ||
                prefab == 0 ||
                value is < 1 or > MaxRank ||
                !ranks.TryAdd((instance, prefab), value))
                throw new InvalidDataException("Registro de encantamentos inválido.");
        }
    }
    /// <summary>
    /// Writes every rank to a .tmp file, then moves it over the real file with overwrite, so a
    /// failed write leaves the previous file in place. The finally removes any leftover .tmp. An
    /// empty ranks map produces an empty file.
    /// </summary>
    private void Save()
    {
        string temporary = path + ".tmp";
        try
        {
            using (var writer = new StreamWriter(temporary))
                foreach (var rank in ranks)
                {
                    (int, int) key = rank.Key;
                    writer.WriteLine(FormattableString.Invariant($"{key.Item1} {key.Item2} {rank.Value}"));
                }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
