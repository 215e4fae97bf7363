/*
 * Tests the weapon enchantment and weapon-slot features end to end through a loaded host. Server
 * tests have a joined player say chat commands, then read back the reply, the seal count, the
 * saved rank file, log lines, the merged stat buff and the ability groups on the bar slots. Client
 * tests press F7 to open the slot panel, drag spell labels onto slot labels found by their drawn
 * text, and check the .wolfweapon command the panel sends. Static helpers read state straight from
 * the EntityManager. Each test owns its host through a using declaration, so the host is disposed
 * when the test ends.
 */
using GameHost;
using HexesAndSanguineSteel;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace WolfDashMechanic.Tests;

public class WeaponTests
{
    /// <summary>
    /// These item and ability-group identities are resolved by name through GameData once for the
    /// class, and the tests compare them with what the bar, the inventory and the sent commands
    /// hold.
    /// </summary>
    static readonly PrefabGUID Sword = GameData.Guid("Item_Weapon_Sword_Legendary_T08"), ArcherSeal = GameData.Guid("viva.adg.selo-da-arqueira"),
        SwordQ = GameData.Guid("AB_Sword_Q_AbilityGroup"), SwordE = GameData.Guid("AB_Sword_E_AbilityGroup"),
        ColdSnap = GameData.Guid("AB_Frost_ColdSnap_AbilityGroup"), Barrier = GameData.Guid("AB_Chaos_Barrier_AbilityGroup"),
        DeathKnight = GameData.Guid("AB_Unholy_DeathKnight_AbilityGroup");

    // The player says the line; returns the first chat line the server sends out after it.
    static string Say(Loaded host, Player player, string text)
    {
        // Counting lines before speaking makes the returned line the first one added after the
        // command. The 2 passed to RunUntil bounds the wait, and the assert fails the test if no
        // reply comes.
        int before = host.Server.Chat.Count;
        player.Say(text);
        Assert.True(host.RunUntil(() => host.Server.Chat.Count > before, 2));
        return host.Server.Chat[before];
    }

    /// <summary>
    /// Follows the equipped weapon slot to its server entity. The tests read that entity's
    /// SequenceGUID as the item's instance id and overwrite its PrefabGUID to make it stop being a
    /// weapon.
    /// </summary>
    static Entity Weapon(EntityManager manager, Entity character) =>
        manager.GetComponentData<Equipment>(character).WeaponSlot.SlotEntity.GetEntityOnServer();

    /// <summary>
    /// Sums every archer-seal stack, so seals spread over several slots all count. The result is 0
    /// when the player has none.
    /// </summary>
    static int Seals(EntityManager manager, Entity character) =>
        manager.GetBuffer<InventoryBuffer>(character).ToArray().Where(stack => stack.ItemType == ArcherSeal).Sum(stack => stack.Amount);

    // The group on a native slot index as the bar's state entity shows it.
    static PrefabGUID Group(EntityManager manager, Entity character, int index)
    {
        // Takes two hops: the slot buffer entry points to a group-slot entity, and its StateEntity
        // holds the group that is live on the bar. In these tests, index 1 is the Q slot and index
        // 2 is the E slot.
        var slot = manager.GetComponentData<AbilityGroupSlot>(manager.GetBuffer<AbilityGroupSlotBuffer>(character)[index].GroupSlotEntity.GetEntityOnServer());
        return manager.GetComponentData<AbilityGroupState>(slot.StateEntity.GetEntityOnServer()).GroupId;
    }

    static ModifyUnitStatBuff_DOTS[] MergedStats(EntityManager manager, Entity character)
    {
        // Single throws unless exactly one merged-stats buff is present, so the check also proves
        // that enchanting did not add a second buff.
        var buff = manager.GetBuffer<BuffBuffer>(character).ToArray().Single(b => b.PrefabGuid == CustomWeaponRuntimeOverrideService.MergedStatsBuff).Entity;
        return manager.GetBuffer<ModifyUnitStatBuff_DOTS>(buff).ToArray();
    }

    // The centre of the GUI element drawn last frame with this text.
    static Vector2 At(string text, string kind = "Label") => EngineHost.Draws.Last(d => d.Text == text && d.Kind == kind).Rect.center;

    /// <summary>
    /// Only enabled Image components count, so an icon the panel disables drops out of the list.
    /// </summary>
    static IEnumerable<string> Icons() => EngineHost.Objects.Select(o => o.GetComponent<UnityEngine.UI.Image>())
        .Where(image => image != null && image.enabled).Select(image => image.sprite.name);

    /// <summary>
    /// Invariant formatting keeps the numbers, including negative hashes, in a form that does not
    /// depend on the machine's culture. A default group formats as 0, which the server treats as a
    /// reset.
    /// </summary>
    static string Wolfweapon(int slot, PrefabGUID group, int weapon) => FormattableString.Invariant($".wolfweapon {slot} {group.GuidHash} {weapon}");

    [Fact]
    public void E1_EncantarSpendsSealsSavesTheRankAndStatusReportsIt()
    {
        // The player starts with 100 seals: one enchant costs 50 and leaves 50.
        using var host = new Loaded(false, "Recompensas/SeloDaArqueira=true");
        var manager = host.Server.EntityManager;
        var ana = host.Server.Join("Ana");

        Assert.EndsWith("Ana: [Encantamento] Arma +1. Bônus total: +6 de poder físico e mágico.", Say(host, ana, ".encantar"));
        Assert.Equal(50, Seals(manager, ana.Character));
        int instance = manager.GetComponentData<SequenceGUID>(Weapon(manager, ana.Character)).GuidHash;
        // The save file holds one line per enchanted weapon instance, in the form "instance id,
        // item hash, rank".
        Assert.Equal($"{instance} {Sword.GuidHash} 1", Assert.Single(File.ReadAllLines(Path.Combine(host.ConfigFolder, "viva-encantamentos.txt"))));
        Assert.True(host.Logged($"ENCANTAMENTO_ARMA arma={Sword.GuidHash} instancia={instance} nivel=1 custo=50"));

        // The command is matched without regard to case or surrounding spaces. Status is free, as
        // the unchanged 50 seals show, and it quotes 75 for the next rank.
        Assert.EndsWith("Ana: [Encantamento] Arma +1. Bônus total: +6 em cada poder. Próximo nível: 75 Selos da Arqueira.",
            Say(host, ana, " .ENCANTAR status "));
        Assert.Equal(50, Seals(manager, ana.Character));
        // Enchant commands are consumed, so no chat line ever echoes them.
        Assert.DoesNotContain(host.Server.Chat, line => line.Contains(".encantar", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void E2_EnchantmentStatsJoinTheWeaponPluginsMerge()
    {
        using var host = new Loaded(false, "Recompensas/SeloDaArqueira=true");
        var manager = host.Server.EntityManager;
        var ana = host.Server.Join("Ana");
        // Registers a weapon-plugin stat for the sword so that the merge has an entry to combine
        // with. The finally block removes it because Definitions is static and would otherwise
        // carry over into other tests.
        CustomWeaponRuntimeOverrideService.Definitions[Sword] = [new(UnitStatType.MaxHealth, ModificationType.Add, default, 100, 1)];
        try
        {
            Say(host, ana, ".encantar");
            Assert.Equal("Selos da Arqueira", PlayerSpellOverrideService.Requests.Last());
            var stats = MergedStats(manager, ana.Character);
            // Order matters: the plugin's MaxHealth 100 comes first, followed by rank 1's +6 to
            // physical power and +6 to spell power.
            Assert.Equal([(UnitStatType.MaxHealth, 100f), (UnitStatType.PhysicalPower, 6f), (UnitStatType.SpellPower, 6f)],
                stats.Select(s => (s.StatType, s.Value)));
            // Only the enchantment entries must use AddToBase; the plugin entry keeps its own Add.
            Assert.All(stats.Skip(1), s => Assert.Equal(ModificationType.AddToBase, s.ModificationType));
        }
        finally { CustomWeaponRuntimeOverrideService.Definitions.Remove(Sword); }
    }

    // Only the character's own user may enchant; the cost climbs per rank and the sixth rank asks for Angel seals;
    // a non-weapon or a non-ancestral name is refused; the saved rank comes back after a restart.
    [Fact]
    public void EnchantmentSenderTiersRefusalsAndRestart()
    {
        using var host = new Loaded(false, "Recompensas/SeloDaArqueira=true");
        var manager = host.Server.EntityManager;
        var ana = host.Server.Join("Ana");
        var bia = host.Server.Join("Bia");
        // The five ranks together cost exactly these 500 seals: 50 for the first and 75 for the
        // second, and 0 remain after the fifth.
        manager.GetBuffer<InventoryBuffer>(ana.Character)[0] = new InventoryBuffer { ItemType = ArcherSeal, Amount = 500 };

        // This chat event is forged with another player's User on this character. It goes out as
        // ordinary local chat, and no seals are spent.
        var forged = manager.CreateEntity();
        manager.AddComponentData(forged, new ChatMessageEvent { MessageType = ChatMessageType.Local, MessageText = ".encantar" });
        manager.AddComponentData(forged, new FromCharacter { Character = ana.Character, User = bia.User });
        host.Frame();
        Assert.Equal("Local todos: .encantar", Assert.Single(host.Server.Chat));
        Assert.Equal(500, Seals(manager, ana.Character));

        // Each rank adds 6 to both powers, so rank 5 reads +30.
        for (int rank = 1; rank <= 5; rank++)
            Assert.EndsWith($"Arma +{rank}. Bônus total: +{rank * 6} de poder físico e mágico.", Say(host, ana, ".encantar"));
        Assert.Equal(0, Seals(manager, ana.Character));
        // Past rank 5, the cost switches to a different seal: 50 of them for +6.
        Assert.EndsWith("Você precisa de 50 Selos do Anjo Divino para chegar a +6.", Say(host, ana, ".encantar"));

        var weapon = Weapon(manager, ana.Character);
        // Giving the weapon the seal's PrefabGUID turns it into a non-weapon. The sword is put
        // back right after, so the restart check still sees it.
        manager.SetComponentData(weapon, ArcherSeal);
        Assert.EndsWith("Equipe uma arma ancestral épica ou lendária já restaurada.", Say(host, ana, ".encantar status"));
        manager.SetComponentData(weapon, Sword);
        // Eligibility is decided by prefab name: a unique T08 variation passes, while its
        // shattered form and a plain T08 sword fail.
        Assert.True(WeaponEnchantments.IsEligible("Item_Weapon_Axe_Unique_T08_Variation01"));
        Assert.False(WeaponEnchantments.IsEligible("Item_Weapon_Axe_Unique_T08_Variation01_Shattered"));
        Assert.False(WeaponEnchantments.IsEligible("Item_Weapon_Sword_T08"));

        // After the three plugin assemblies are unloaded and loaded again, rank 5 must still be
        // read back, with the next rank priced in the other seal.
        host.Loader.UnloadAll();
        host.Loader.Load(typeof(Uriel.Plugin).Assembly, typeof(HexesAndSanguineSteel.Plugin).Assembly, typeof(Plugin).Assembly);
        Assert.EndsWith("Arma +5. Bônus total: +30 em cada poder. Próximo nível: 50 Selos do Anjo Divino.", Say(host, ana, ".encantar status"));
    }

    [Fact]
    public void WS1_F7PanelBlocksAbilityInputAndSendsDropsAndResets()
    {
        using var host = new Loaded(client: true);
        var client = host.Client;
        var character = client.Local.Character;
        // F7 toggles the panel. While the panel is open, the held Q must leave the character's
        // input buttons empty.
        EngineHost.PressKey(KeyCode.F7);
        host.Frame();
        Assert.True(WeaponSlotsClient.IsOpen);
        EngineHost.HoldKey(KeyCode.Q);
        try
        {
            host.Frame();
            Assert.Equal(ButtonInputAction.None, client.World.EntityManager.GetComponentData<EntityInput>(character).Buttons);

            // A drag is a mouse-down on the spell label and a mouse-up on a slot label. Dropping
            // on Q sends slot 1 with the equipped sword's hash.
            var spell = At("Frost ColdSnap");
            var q = At("Q");
            EngineHost.MouseDown(spell.x, spell.y);
            EngineHost.MouseUp(q.x, q.y);
            host.Frame();
            Assert.Equal(Wolfweapon(1, ColdSnap, Sword.GuidHash), client.Sent.Last());
            Assert.Equal("Solicitação enviada. Confira a barra ou a resposta no chat.", EngineHost.Draws.Last(d => d.Kind == "Label").Text);

            var e = At("E");
            // Pressing mouse button 1 on a slot sends group 0 for that slot, which asks the server
            // to reset it.
            EngineHost.MouseDown(e.x, e.y, 1);
            host.Frame();
            Assert.Equal(Wolfweapon(2, default, Sword.GuidHash), client.Sent.Last());

            // Once the panel has closed, the still-held Q reaches the character's input again as
            // AbilityGroup2.
            EngineHost.PressKey(KeyCode.Escape);
            host.Frame();
            host.Frame();
            Assert.False(WeaponSlotsClient.IsOpen);
            Assert.Equal(ButtonInputAction.AbilityGroup2, client.World.EntityManager.GetComponentData<EntityInput>(character).Buttons);
        }
        finally { EngineHost.ReleaseKey(KeyCode.Q); }
    }

    // The cursor is freed while open and given back on close; a drop outside the slots sends nothing; the weapon tab
    // lists the weapon's own skills.
    [Fact]
    public void PanelCursorTabsAndStrayDrops()
    {
        using var host = new Loaded(client: true);
        // The cursor is locked and hidden first, so the test can see the panel free it and then
        // restore it.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        EngineHost.PressKey(KeyCode.F7);
        host.Frame();
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

        var spell = At("Frost ColdSnap");
        EngineHost.MouseDown(spell.x, spell.y);
        // Releasing 300 below the spell lands away from every slot, so nothing is sent.
        EngineHost.MouseUp(spell.x, spell.y + 300);
        host.Frame();
        Assert.Empty(host.Client.Sent);

        var tab = At("Habilidades da arma", "Button");
        EngineHost.Click(tab.x, tab.y);
        host.Frame();
        Assert.Contains(EngineHost.Draws, d => d.Text == "Sword E");
        Assert.DoesNotContain(EngineHost.Draws, d => d.Text == "Frost ColdSnap");

        EngineHost.PressKey(KeyCode.F7);
        host.Frame();
        Assert.False(WeaponSlotsClient.IsOpen);
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        // Cursor state is global, so it is returned to free and visible for later tests.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    [Fact]
    public void WS2_PanelShowsIconsCapturedFromTheBarAndSpellbook()
    {
        using var host = new Loaded(client: true);
        host.Frame();
        EngineHost.PressKey(KeyCode.F7);
        host.Frame();
        Assert.Contains("AB_Sword_Q_AbilityGroup", Icons());
        Assert.Contains("AB_Chaos_Barrier_AbilityGroup", Icons());

        var bar = host.Client.World.GetExistingSystemManaged<AbilityBarParentBinderSystem>();
        // Once the bar's Q icon is collected, the panel no longer shows it, while E's icon, still
        // alive on the bar, remains.
        EngineHost.Collect(bar.Entries.First(entry => entry.AbilityId == SwordQ).Icon);
        host.Frame();
        Assert.DoesNotContain("AB_Sword_Q_AbilityGroup", Icons());
        Assert.Contains("AB_Sword_E_AbilityGroup", Icons());
    }

    [Fact]
    public void WS3_WolfweaponPutsTheGroupOnTheSlot()
    {
        using var host = new Loaded();
        var manager = host.Server.EntityManager;
        var ana = host.Server.Join("Ana");
        // Slot 1 is Q.
        Assert.EndsWith("Ana: [Habilidades da arma] Slot Q alterado.", Say(host, ana, Wolfweapon(1, ColdSnap, Sword.GuidHash)));
        Assert.Equal(ColdSnap, Group(manager, ana.Character, 1));
        Assert.DoesNotContain(host.Server.Chat, line => line.Contains(".wolfweapon"));
    }

    // Refusals leave the slot alone; an accepted group comes back after the game rebuilds the bar; group 0 resets;
    // unloading puts back the groups still holding the written value.
    [Fact]
    public void WeaponSlotsServerRules()
    {
        using var host = new Loaded();
        var manager = host.Server.EntityManager;
        var ana = host.Server.Join("Ana");
        var character = ana.Character;
        // Only slots 1 and 2 are accepted; 3 and -1 are both refused.
        Assert.EndsWith("Slot inválido.", Say(host, ana, Wolfweapon(3, ColdSnap, Sword.GuidHash)));
        Assert.EndsWith("Slot inválido.", Say(host, ana, Wolfweapon(-1, ColdSnap, Sword.GuidHash)));
        // The hash sent must match the equipped weapon, so one off is refused.
        Assert.EndsWith("Equipe a arma mostrada no painel e tente de novo.", Say(host, ana, Wolfweapon(1, ColdSnap, Sword.GuidHash + 1)));
        // A group the player lacks is refused. After all four refusals, Q still holds the sword's
        // own group.
        Assert.EndsWith("Essa habilidade não está disponível para você.", Say(host, ana, Wolfweapon(1, DeathKnight, Sword.GuidHash)));
        Assert.Equal(SwordQ, Group(manager, character, 1));

        Assert.EndsWith("Slot E alterado.", Say(host, ana, Wolfweapon(2, Barrier, Sword.GuidHash)));
        // Rebuilding the bar writes SwordE back on slot 2. The service then restores Barrier
        // within the RunUntil bound of 1.
        GameData.GiveAbilityBar(host.Server.World, character, [GameData.Guid("AB_Sword_Primary_AbilityGroup"), SwordQ, SwordE]);
        Assert.Equal(SwordE, Group(manager, character, 2));
        Assert.True(host.RunUntil(() => Group(manager, character, 2) == Barrier, 1));

        Assert.EndsWith("Slot E restaurado.", Say(host, ana, Wolfweapon(2, default, Sword.GuidHash)));
        Assert.Equal(SwordE, Group(manager, character, 2));

        Say(host, ana, Wolfweapon(1, ColdSnap, Sword.GuidHash));
        Assert.Equal(ColdSnap, Group(manager, character, 1));
        // Unloading restores Q to SwordQ because Q still holds the ColdSnap the plugin wrote.
        host.Loader.UnloadAll();
        Assert.Equal(SwordQ, Group(manager, character, 1));
    }
}
