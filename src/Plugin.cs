/*
 * Loads as a BepInEx IL2CPP plugin whose behaviour depends on the host process name: the game
 * client gets presentation helpers and the weapon slot UI, and the dedicated server gets combat,
 * cooldown, weapon slot and dungeon encounter logic. Each side creates its helpers, stores them in
 * static fields and attaches Harmony prefixes or postfixes to engine systems. The static callbacks
 * read those fields through null-conditional calls, so a callback does nothing while its helper is
 * absent. On the server, the dungeon hooks are attached inside a try block, and any failure
 * removes every patch of this Harmony id before rethrowing. Unload runs the same steps in reverse:
 * it removes patches, unbinds the static helpers, clears live server encounters and resets the
 * fields.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Unity.Entities;
using Unity.Mathematics;
using ProjectM;
using ProjectM.Sequencer;
using System.Collections.Generic;

namespace WolfDashMechanic;

[BepInPlugin("local.vrising.wolfdashmechanic", "WolfDashMechanic", "0.10.98")]
[BepInDependency("kdpen.Uriel", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.hexesandsanguinesteel.server", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BasePlugin
{
    internal const string Id = "local.vrising.wolfdashmechanic";
    /// <summary>
    /// Multiplier for the global unit max-health modifier, where 1 leaves it unchanged; it is
    /// capped at 65504, the largest finite half value, because the result is stored as a half.
    /// </summary>
    static float npcHealthMultiplier = 1f;
    Harmony harmony;
    /// <summary>
    /// Static because Harmony callbacks are static methods; a null field means the feature is off
    /// or belongs to the other process type.
    /// </summary>
    static CombatDiagnostics diagnostics;
    static DomePresentation presentation;
    static TristanPresentation tristanPresentation;
    static JadePresentation jadePresentation;
    static ValdazoRecovery recovery;
    static PlayerCooldown playerCooldown;
    static PlayerCombatTuning playerCombat;
    static WeaponSlotsClient weaponSlotsClient;
    static WeaponSlotsServer weaponSlotsServer;

    public override void Load()
    {
        // Local helper that binds one boss health entry in the Dungeon section, with a range of 0
        // to 100000 and 0 meaning native health.
        int ReadBossHealth(string key, string name, int defaultValue) => Config.Bind("Dungeon", key, defaultValue,
            new ConfigDescription("Vida máxima efetiva de " + name +
                " na dungeon quando VidaChefes é 0. Use 0 para manter a vida nativa.",
                new AcceptableValueRange<int>(0, 100000))).Value;
        // Client branch: it returns early, so none of the server configuration below is bound in
        // the game client.
        if (string.Equals(Paths.ProcessName, "VRising", System.StringComparison.OrdinalIgnoreCase))
        {
            harmony = new(Id);
            presentation = new(Log);
            tristanPresentation = new(Log);
            jadePresentation = new(Log);
            // Registers the managed panel type with the IL2CPP runtime before the client helper
            // that uses it is created.
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<WeaponSlotsPanel>();
            weaponSlotsClient = new();
            Patch(typeof(SpawnSequenceForEntitySystem), "OnUpdate", nameof(BeforeClientSequence));
            // A postfix on the base UpdateAllSystems fires after every group's update in every
            // client world, so the callback receives each group in turn.
            Patch(typeof(ComponentSystemGroup), "UpdateAllSystems", nameof(AfterClientGroup), true);
            Patch(typeof(ProjectM.UI.ClientChatSystem), "OnUpdate", nameof(BeforeClientChat));
            Patch(typeof(AbilityInputSystem), "HandleInput", nameof(BeforeClientAbilityInput));
            // After the native UI builder has bound normal/Shift icons, read the visible
            // Zenith sequence immediately. This applies when a second slot is equipped
            // while already in Zenith and Roll/Octis Frenzy have no compatible sprite.
            Patch(typeof(ProjectM.UI.AbilityBarParentBinderSystem), "OnUpdate", nameof(AfterNativeAbilityBar), true);
            Patch(typeof(ProjectM.UI.SpellbookMenuMapperSystem), "RefreshSpellSchool", nameof(AfterNativeSpellbook), true);
            Patch(typeof(World), "Dispose", nameof(BeforeClientWorldDispose));
            Log.LogInfo("Apresentação local de domos carregada.");
            return;
        }
        // A process that is neither the client nor the server gets no patches and no
        // configuration.
        if (!string.Equals(Paths.ProcessName, "VRisingServer", System.StringComparison.OrdinalIgnoreCase)) return;
        // Binds are batched and written to disk once by Config.Save further down, instead of once
        // per Bind call.
        Config.SaveOnConfigSet = false;
        bool enabled = Config.Bind("Diagnostico", "Ativado", true,
            "Ativa o plugin no servidor.").Value;
        bool detailed = Config.Bind("Diagnostico", "LogsDetalhados", true,
            "Registra os sinais de combate do lobo da dungeon.").Value;
        bool single = Config.Bind("Dash", "Single", true,
            "Diagnostica a investida simples.").Value;
        bool doubleDash = Config.Bind("Dash", "Double", true,
            "Diagnostica cada investida da sequência dupla.").Value;
        bool tripleDash = Config.Bind("Dash", "Triple", true,
            "Diagnostica cada investida da sequência tripla.").Value;
        int dungeonMap = Config.Bind("Dungeon", "Terreno", 11, new ConfigDescription(
            "Identificador do terreno do Uriel que contém o grupo loboalfa.",
            new AcceptableValueRange<int>(0, int.MaxValue))).Value;
        int paladinMap = Config.Bind("Dungeon", "TerrenoPaladinos", 86,
            new ConfigDescription("Terreno do Uriel onde os Paladinos dos encontros sagrados usam o raio do Raziel.",
                new AcceptableValueRange<int>(0, int.MaxValue))).Value;
        // Keys combine a terrain id and a boss tag with ordinal matching; with the default Terreno
        // of 11, the first key is "ev11:loboalfa", while the cristina, tristan, jade and belmont
        // keys stay fixed at 86 or 107 whatever the config says.
        Dictionary<string, (int Prefab, int MaxHealth)> bosses = new(
            System.StringComparer.Ordinal)
        {
            [$"ev{dungeonMap}:loboalfa"] = (-1905691330, ReadBossHealth("VidaMaxima", "Lobo Alfa", 30000)),
            [$"ev{dungeonMap}:kriig"] = (-1365931036, ReadBossHealth("VidaKriig", "Kriig", 45000)),
            [$"ev{dungeonMap}:meredith"] = (850622034, ReadBossHealth("VidaMeredith", "Meredith", 55000)),
            ["ev86:cristina"] = (-99012450, ReadBossHealth("VidaCristina", "Cristina", 0)),
            [$"ev{paladinMap}:anjo_divino"] = (-1737346940, ReadBossHealth("VidaAnjo", "Anjo Divino", 0)),
            [$"ev{107}:tristan"] = (
                -1449631170, ReadBossHealth("VidaTristan", "Tristan", 0)),
            [$"ev{107}:jade"] = (-1968372384, ReadBossHealth("VidaJade", "Jade", 0)),
            ["ev107:belmont"] = (336560131, ReadBossHealth("VidaBelmont", "Belmont", 0))
        };
        // Passed to DungeonWolfScope.Create together with the per-boss table; 0 is the documented
        // switch back to the individual values.
        int globalBossHealth = Config.Bind("Dungeon", "VidaChefes", 100000, new ConfigDescription(
            "Vida máxima dos chefes dos eventos de dungeon. Use 0 para voltar aos valores individuais ou nativos.",
            new AcceptableValueRange<int>(0, 100000))).Value;
        int globalBossLevel = Config.Bind("Dungeon", "NivelChefes", 90, new ConfigDescription(
            "Nível dos chefes dos eventos de dungeon. Use 0 para preservar o nível definido pelo Uriel.",
            new AcceptableValueRange<int>(0, 200))).Value;
        bool domeEnabled = Config.Bind("Domo", "Ativado", true,
            "Ativa o domo elétrico do lobo da dungeon.").Value;
        float domeRadius = Config.Bind("Domo", "Raio", 25f, new ConfigDescription(
            "Raio máximo do domo. Passos de 0,25.", new AcceptableValueRange<float>(1f, 50f))).Value;
        float domeGrowth = Config.Bind("Domo", "TempoExpansao", 1.5f, new ConfigDescription(
            "Segundos até o raio máximo. Passos de 0,05.", new AcceptableValueRange<float>(0.1f, 2f))).Value;
        float domeHold = Config.Bind("Domo", "TempoPermanencia", 0.6f, new ConfigDescription(
            "Segundos no raio máximo após o impacto. Passos de 0,05.", new AcceptableValueRange<float>(0f, 1f))).Value;
        bool domeDamage = Config.Bind("Domo", "AplicarDano", true,
            "Aplica dano após a expansão completa.").Value;
        int domeDamagePercent = Config.Bind("Domo", "DanoPercentual", 25, new ConfigDescription(
            "Porcentagem da vida máxima de cada jogador usada como dano base.",
            new AcceptableValueRange<int>(1, 100))).Value;
        bool tristanDamage = Config.Bind("Tristan", "AplicarDano", true,
            "Aplica o dano nativo do Tristan da dungeon. Desative para um teste isolado.").Value;
        bool jadeDamage = Config.Bind("Jade", "AplicarDano", true,
            "Aplica o dano das mecânicas da Jade. Desative para um teste isolado.").Value;
        bool sealArcher = Config.Bind("Recompensas", "SeloDaArqueira", false,
            "Abastece o baú cadastrado com 150 Selos da Arqueira ao concluir a ADG após derrotar seus três chefes. Requer o pacote viva.adg do Progenitor.").Value;
        // The entry itself is kept, not just its value, and is handed to
        // DungeonRewardChests.Patch.
        var restorePlots = Config.Bind("Recompensas", "RestituirPlots", "",
            "Plots separados por vírgula para recuperar uma recompensa confirmada que falhou. Limpa cada entrada após a entrega.");
        int dungeonReset = Config.Bind("Dungeon", "ReinicioAutomaticoMinutos", 10, new ConfigDescription(
            "Inicia as dungeons dos plots 11, 86 e 107 ao abrir o mundo e repete após esse intervalo. Use 0 para desativar.",
            new AcceptableValueRange<int>(0, 120))).Value;
        bool cooldownEnabled = Config.Bind("Cooldown", "Ativado", true,
            "Ativa os tempos fixos configurados aqui e mantém a recuperação rápida para as demais habilidades.").Value;
        float cooldownDodge = Config.Bind("Cooldown", "EsquivaSegundos", 2f,
            "Cooldown das esquivas de jogador.").Value;
        float cooldownDefense = Config.Bind("Cooldown", "DefesaSegundos", 4f,
            "Cooldown de bloqueios e contra-ataques.").Value;
        float cooldownBuff = Config.Bind("Cooldown", "BuffSegundos", 6f,
            "Cooldown dos feitiços de suporte catalogados.").Value;
        float cooldownUltimate = Config.Bind("Cooldown", "UltimateSegundos", 15f,
            "Cooldown de habilidades supremas.").Value;
        float damageBonus = Config.Bind("Combate", "BonusDanoPercentual", 0f,
            "Bônus percentual no dano causado por monstros e chefes, incluindo seus projéteis.").Value;
        float npcHealthBonus = Config.Bind("Combate", "BonusVidaMonstrosPercentual", 0f,
             "Bônus percentual na vida máxima das criaturas comuns. V Bloods usam a própria configuração.").Value;
        // For example, a bonus of 50 gives 1.5, and a bonus of 10000000 gives min(100001, 65504) =
        // 65504; NaN, infinite, zero or negative bonuses give 1, which also skips the settings
        // patch below.
        npcHealthMultiplier = float.IsFinite(npcHealthBonus) && npcHealthBonus > 0f
            ? System.Math.Min(1f + npcHealthBonus / 100f, 65504f) : 1f;
        bool combatHealCap = Config.Bind("Combate", "CuraSemTetoDeCombate", true,
            "Permite que as curas de jogador ultrapassem o teto de vida recuperável em combate, até a vida máxima.").Value;
        // The entry is passed to ValdazoRecovery only when set, and AfterGroup drops the helper
        // once its Update reports true.
        var repair = Config.Bind("Recuperacao", "CorrigirValdazo", false,
            "Executa uma vez a recuperação das restrições órfãs identificadas no personagem Valdazo.");
        if (repair.Value) recovery = new(Log, repair);
        Config.Save();
        // When disabled, playerCooldown stays null, so AfterGroup and world disposal skip it.
        if (cooldownEnabled) playerCooldown = new(
            cooldownDodge, cooldownDefense, cooldownBuff, cooldownUltimate);
        // A non-finite damage bonus is replaced by 0 before it reaches the combat tuning.
        playerCombat = new(float.IsFinite(damageBonus) ? damageBonus : 0f, combatHealCap);
        harmony = new(Id);
        weaponSlotsServer = new(Log);
        // The Hexplugin chat handler mutates the message before ChatMessageSystem
        // records it. Reading at priority 800 leaves the command intact and avoids
        // relying on whether a group postfix runs before that managed system.
        HarmonyMethod beforeServerWeaponChat = new(typeof(Plugin),
            nameof(BeforeServerWeaponChat)) { priority = 800 };
        // Patched directly, not through the Patch helper, because the helper has no way to set a
        // priority.
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ChatMessageSystem), "OnUpdate"),
            prefix: beforeServerWeaponChat);
        // Server group postfix, attached even when the plugin is disabled, so weapon slots and
        // cooldowns still update.
        Patch(typeof(ComponentSystemGroup), "UpdateAllSystems", nameof(AfterGroup), true);
        Patch(typeof(World), "Dispose", nameof(BeforeServerWorldDispose));
        // Intercept while the original change still contains the vampire-caused cause.
        // The native destroy-on-death system can remove that field before later reads.
        Patch(typeof(ProjectM.Gameplay.Systems.StatChangeSystem), "OnUpdate", nameof(BeforeStatChange));
        Patch(typeof(MultiplyAbsorbCapByUnitStatsSystem), "OnUpdate",
            nameof(AfterAbsorbScaling), true);
        // The settings postfix is only attached when there is an actual health bonus to apply.
        if (npcHealthMultiplier > 1f)
            Patch(typeof(ServerGameSettings), "ToStruct", nameof(AfterGameSettings), true);
        // When disabled, the hooks above stay active, but no diagnostics exist, so AfterGroup
        // returns before the dungeon observers run.
        if (!enabled) return;
        var scope = DungeonWolfScope.Create(Log, paladinMap, bosses, globalBossHealth, globalBossLevel,
            npcHealthMultiplier, 107);
        // A null scope ends Load with only the general hooks attached, and diagnostics stays null.
        if (scope == null) return;
        // With the dome disabled, diagnostics receive a null explosion; otherwise radius, growth
        // and hold go through DomeSettings.Normalize first.
        var dashExplosion = domeEnabled
            ? new DashExplosion(Log, domeDamagePercent, DomeSettings.Normalize(
                domeRadius, domeGrowth, domeHold), domeDamage)
            : null;
        diagnostics = new(Log, detailed, single, doubleDash, tripleDash, dashExplosion,
            tristanDamage, jadeDamage);
        // Every dungeon hook is attached here, so a MissingMethodException from the Patch helper
        // or a failure in a static Patch method reaches the rollback.
        try
        {
            scope.Patch(harmony, diagnostics);
            SacredFinalGate.Patch(harmony, Log, paladinMap);
            DungeonRewardChests.Patch(harmony, Log, sealArcher, restorePlots);
            if (dungeonReset > 0) DungeonAutoStart.Patch(harmony, Log, dungeonReset);
            if (sealArcher) WeaponEnchantments.Patch(harmony, Log);
            // Runs when the boss requests the cast.
            Patch(typeof(AbilityRunScriptsSystem), "OnUpdate", nameof(BeforeCast));
            // DashSpawnAbility consumes the staged schematics immediately after
            // AbilityRunScriptsSystem stages them.
            Patch(typeof(ProjectM.Gameplay.Spawn_DashSystem), "OnUpdate", nameof(BeforeDashSpawn));
            Patch(typeof(ProjectM.Gameplay.Systems.CreateGameplayEventOnOwnerSpellHitConsumedSystem),
                "OnUpdate", nameof(BeforeConsumed));
            // Available here because the damage events already exist. Reading the
            // previous frame in BeforeUpdate misses the first impact caused by a cast.
            Patch(typeof(ProjectM.Gameplay.Systems.HitCastColliderProcessSystem_Recursive), "OnUpdate",
                nameof(AfterCollision), true);
            Patch(typeof(ProjectM.Gameplay.Systems.StatChangeSystem), "OnUpdate",
                nameof(AfterStatChange), true);
        }
        catch
        {
            // Do not intercept later casts unless the full diagnostic reader was attached.
            harmony.UnpatchSelf();
            // UnpatchSelf also removed the unconditional hooks attached before the try block;
            // these Unbind calls reset the static helpers, clearing diagnostics makes the
            // remaining callbacks no-ops, and the rethrow lets the loader report the failure.
            SacredFinalGate.Unbind();
            DungeonRewardChests.Unbind();
            DungeonAutoStart.Unbind();
            WeaponEnchantments.Unbind();
            diagnostics = null;
            throw;
        }
        // The summary is only logged after every hook has attached successfully.
        Log.LogInfo($"Lobo da dungeon ativo em ev{dungeonMap}:loboalfa. " +
            $"Domo por investida sem bloqueio={domeEnabled} raio={domeRadius} " +
            $"expansão={domeGrowth} permanência={domeHold} " +
            $"dano_domo={domeDamage} dano_base={domeDamagePercent}%.");
        Log.LogInfo($"Atributos dos chefes de dungeon: vida_global={globalBossHealth} nivel_global={globalBossLevel}.");
        Log.LogInfo($"Raio dos Paladinos configurado para os encontros sagrados do terreno {paladinMap}.");
    }

    /// <summary>
    /// Patches are removed first, so no callback fires while helpers are being unbound and cleared.
    /// </summary>
    public override bool Unload()
    {
        harmony?.UnpatchSelf();
        DungeonWolfScope.Unbind();
        SacredFinalGate.Unbind();
        DungeonRewardChests.Unbind();
        DungeonAutoStart.Unbind();
        WeaponEnchantments.Unbind();
        // Do not wait for gameplay to touch a live encounter before detaching it.
        foreach (World world in World.All) if (world.Name == "Server")
                BeforeServerWorldDispose(world);
        // Fields are nulled after the server world cleanup above, which still needs diagnostics,
        // cooldown and weapon slots to release encounter state.
        diagnostics = null;
        recovery = null;
        playerCooldown = null;
        playerCombat = null;
        // Restores the neutral multiplier, so a later Load starts from 1.
        npcHealthMultiplier = 1f;
        // Client helpers clear their own state before the references are dropped.
        presentation?.Clear();
        presentation = null;
        tristanPresentation?.Clear();
        tristanPresentation = null;
        jadePresentation?.Clear();
        jadePresentation = null;
        weaponSlotsClient?.Clear();
        weaponSlotsClient = null;
        weaponSlotsServer = null;
        return true;
    }

    /// <summary>
    /// Looks up only methods declared on the given type, not inherited ones, and throws
    /// MissingMethodException when absent; the callback is resolved by name on Plugin, which is why
    /// callers pass nameof.
    /// </summary>
    void Patch(System.Type type, string method, string callback, bool postfix = false)
    {
        var target = AccessTools.DeclaredMethod(type, method)
            ?? throw new System.MissingMethodException(type.FullName, method);
        HarmonyMethod call = new(typeof(Plugin), callback);
        if (postfix) harmony.Patch(target, postfix: call);
        else harmony.Patch(target, prefix: call);
    }

    /// <summary>
    /// Each thin callback forwards the system instance to its helper and does nothing while that
    /// helper is null.
    /// </summary>
    static void BeforeCast(AbilityRunScriptsSystem __instance) => diagnostics?.ReadCasts(__instance);

    static void BeforeDashSpawn(ProjectM.Gameplay.Spawn_DashSystem __instance)
        => diagnostics?.ReadDashSpawns(__instance);

    static void BeforeConsumed(ProjectM.Gameplay.Systems.CreateGameplayEventOnOwnerSpellHitConsumedSystem __instance)
        => diagnostics?.ReadConsumedEvents(__instance);

    static void AfterCollision(ProjectM.Gameplay.Systems.HitCastColliderProcessSystem_Recursive __instance)
        => diagnostics?.ReadDefenseBuffers(__instance);

    /// <summary>
    /// Forwarded with no null check, since PhantomAegis is called statically.
    /// </summary>
    static void AfterAbsorbScaling(MultiplyAbsorbCapByUnitStatsSystem __instance)
        => PhantomAegis.AfterAbsorbScaling(__instance);

    /// <summary>
    /// Runs the friendly-fire block, then player combat tuning, then the phase damage reader, all
    /// against the same stat change system before it updates; playerCombat runs even when
    /// diagnostics is null.
    /// </summary>
    static void BeforeStatChange(ProjectM.Gameplay.Systems.StatChangeSystem __instance)
    {
        diagnostics?.BlockHolyFriendlyFire(__instance);
        playerCombat?.BeforeStatChange(__instance);
        diagnostics?.BeforePhaseDamage(__instance);
    }

    /// <summary>
    /// Copies the struct, scales the max-health modifier and assigns it back; for example, a
    /// modifier of 1 with a multiplier of 1.5 becomes 1.5 in half precision.
    /// </summary>
    static void AfterGameSettings(ref ServerGameBalanceSettings __result)
    {
        var modifiers = __result.UnitModifiers_Global;
        modifiers.MaxHealthModifier = (half)math.min((float)modifiers.MaxHealthModifier * npcHealthMultiplier, 65504f);
        __result.UnitModifiers_Global = modifiers;
    }

    /// <summary>
    /// Postfix, so the phase reader and the landed damage reader see the stat changes after this
    /// frame's update.
    /// </summary>
    static void AfterStatChange(ProjectM.Gameplay.Systems.StatChangeSystem __instance)
    {
        diagnostics?.AfterPhaseDamage(__instance);
        diagnostics?.ReadLandedDamage(__instance);
    }

    /// <summary>
    /// Runs after every group update in each world; weapon slots and cooldowns always update, while
    /// the dungeon observers and the recovery only run once diagnostics exist.
    /// </summary>
    static void AfterGroup(ComponentSystemGroup __instance)
    {
        weaponSlotsServer?.Update(__instance.World);
        playerCooldown?.Update(__instance.World);
        if (diagnostics == null) return;
        diagnostics.Update(__instance);
        SacredFinalGate.Observe(__instance.World);
        DungeonAutoStart.Observe(__instance.World);
        DungeonRewardChests.Observe(__instance.World);
        if (recovery?.Update(__instance.World) == true) recovery = null;
    }

    /// <summary>
    /// Client counterpart of AfterGroup, called after every group update in client worlds.
    /// </summary>
    static void AfterClientGroup(ComponentSystemGroup __instance)
    {
        weaponSlotsClient?.Observe(__instance.World);
        presentation?.Update(__instance);
        jadePresentation?.Update(__instance.World);
    }

    /// <summary>
    /// Scans spawned sequences before the native system handles them this frame.
    /// </summary>
    static void BeforeClientSequence(SpawnSequenceForEntitySystem __instance)
        => presentation?.Scan(__instance.World);

    /// <summary>
    /// Returning false from a Harmony prefix skips the original HandleInput, so input only reaches
    /// the ability bar while no panel is open.
    /// </summary>
    static bool BeforeClientAbilityInput()
        // The bar has a native input script on every slot. While either panel is in
        // the foreground, keep the input graph idle and reserve the keys entirely.
        => !WeaponSlotsClient.IsOpen;

    /// <summary>
    /// Postfix, so the icons read are the ones the native binder just assigned.
    /// </summary>
    static void AfterNativeAbilityBar(ProjectM.UI.AbilityBarParentBinderSystem __instance)
        => weaponSlotsClient?.ReadBarIcons(__instance);

    /// <summary>
    /// Postfix on RefreshSpellSchool, so the icons read are those of the refreshed spellbook.
    /// </summary>
    static void AfterNativeSpellbook(ProjectM.UI.SpellbookMenuMapperSystem __instance)
        => weaponSlotsClient?.ReadSpellbookIcons(__instance);

    /// <summary>
    /// Both readers see the chat message before lower-priority prefixes and the system itself run.
    /// </summary>
    static void BeforeServerWeaponChat(ChatMessageSystem __instance)
    {
        WeaponEnchantments.ReadChat(__instance);
        weaponSlotsServer?.ReadChat(__instance);
    }

    /// <summary>
    /// The parameter is typed as the base system, so only its World is used.
    /// </summary>
    static void BeforeClientChat(ComponentSystemBase __instance)
    {
        tristanPresentation?.ReadChat(__instance.World);
    }

    /// <summary>
    /// Lets each client helper release state tied to the closing world before the world is
    /// disposed.
    /// </summary>
    static void BeforeClientWorldDispose(World __instance)
    {
        presentation?.WorldClosing(__instance);
        tristanPresentation?.WorldClosing(__instance);
        jadePresentation?.WorldClosing(__instance);
        weaponSlotsClient?.WorldClosing(__instance);
    }

    /// <summary>
    /// Also called from Unload for the live server world, so encounter, cooldown and weapon slot
    /// state is released without waiting for a dispose.
    /// </summary>
    static void BeforeServerWorldDispose(World __instance)
    {
        playerCooldown?.Clear(__instance);
        diagnostics?.ClearEncounters(__instance);
        weaponSlotsServer?.Clear(__instance);
    }
}
