/*
 * Provides an IMGUI editor, toggled with F7, for choosing which abilities sit in the equipped
 * weapon's slots. While it is open, Update refreshes its data every 0.25 unscaled seconds. Each
 * refresh reads the weapon through WeaponSlots, rebuilds the spell and weapon-skill lists from the
 * shared scratch set, and reads what each native slot currently holds. OnGUI draws the slots and a
 * paged list. Dragging a list entry onto a slot, or right-clicking a slot, sends a request through
 * the client, and the slots only change once a later refresh reads the new state. Icons are drawn
 * by pooled UI Images on an overlay canvas; each repaint counts the images it used and disables
 * the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WolfDashMechanic;

/// <summary>Native weapon-ability editor surface.</summary>
public sealed class WeaponSlotsPanel : MonoBehaviour
{
    /// <summary>
    /// One instance per id, cached in labels, so repeated refreshes reuse the same objects.
    /// </summary>
    private sealed record Skill(PrefabGUID Id, string Name);
    /// <summary>
    /// Indexed by the same slot number that DrawPanel passes to Send.
    /// </summary>
    private static readonly string[] SlotNames = { "Ataque · Clique esquerdo", "Q", "E" };
    /// <summary>
    /// Twelve entries fill the list grid of three columns by four rows.
    /// </summary>
    private const int PageSize = 12;

    private readonly List<Skill> spells = new();
    private readonly List<Skill> weaponSkills = new();
    /// <summary>
    /// Scratch set filled twice per refresh: first with spells, then with weapon skills.
    /// </summary>
    private readonly HashSet<PrefabGUID> available = new();
    /// <summary>
    /// Holds the ability currently in each native slot, or null when the slot is empty.
    /// </summary>
    private readonly Skill?[] slots = new Skill?[WeaponSlots.Count];
    /// <summary>
    /// Never cleared, so a name is computed once per id for the panel's lifetime.
    /// </summary>
    private readonly Dictionary<PrefabGUID, Skill> labels = new();
    /// <summary>
    /// Pool of icon images; visibleImages counts how many the current repaint has used.
    /// </summary>
    private readonly List<Image> images = new();
    private WeaponSlotsClient? client;
    private PrefabGUID weapon;
    /// <summary>
    /// The equipped item entity; a change means the weapon was swapped. Entity.Null shows the equip
    /// prompt.
    /// </summary>
    private Entity item;
    private Skill? dragged;
    private bool weaponTab;
    private int page;
    private string status = "";
    /// <summary>
    /// Unscaled time of the next refresh. Opening sets it to 0 so the first refresh happens at
    /// once.
    /// </summary>
    private float refreshAt;
    /// <summary>
    /// Cursor state captured on open and restored by Close.
    /// </summary>
    private CursorLockMode priorLock;
    private bool priorCursor;
    private Canvas? iconCanvas;
    private int visibleImages;

    /// <summary>Initializes the Unity bridge.</summary>
    public WeaponSlotsPanel(nint pointer) : base(pointer)
    {
    }

    /// <summary>Connects this panel with its owning client observer.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
    internal void Bind(WeaponSlotsClient owner)
    {
        // Observe calls this right after adding the component, before any Update can use the
        // client.
        client = owner;
    }

    /// <summary>Handles weapon-panel input.</summary>
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.F7))
        {
            if (WeaponSlotsClient.IsOpen)
            {
                Close();
            }
            else if (client?.TryRead(out _, out _, out _, out _) == true)
            {
                priorLock = Cursor.lockState;
                priorCursor = Cursor.visible;
                WeaponSlotsClient.IsOpen = true;
                refreshAt = 0f;
                status = "";
            }
        }
        if (!WeaponSlotsClient.IsOpen)
        {
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }
        // Reapplied every frame while open, so the cursor stays free.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // If opened at t=10.0, a refresh runs at once and the next one is due at 10.25.
        if (Time.unscaledTime >= refreshAt)
        {
            refreshAt = Time.unscaledTime + 0.25f;
            Refresh();
        }
    }

    internal void Close()
    {
        // Returns early when already closed, so the stored cursor state is not applied twice.
        if (!WeaponSlotsClient.IsOpen)
        {
            return;
        }
        WeaponSlotsClient.IsOpen = false;
        dragged = null;
        if (iconCanvas != null)
        {
            // UI Images are not drawn by OnGUI, so the canvas must be hidden explicitly or icons
            // would linger.
            iconCanvas.enabled = false;
        }
        Cursor.lockState = priorLock;
        Cursor.visible = priorCursor;
    }

    private void Refresh()
    {
        if (client is null || !client.TryRead(out var manager, out var user, out var player, out var map))
        {
            Close();
            return;
        }
        if (!WeaponSlots.TryReadWeapon(manager, map, player, false, out var current, out weapon,
                out var equippable))
        {
            // No weapon is equipped: the slot view falls back to the equip prompt and any drag is
            // dropped.
            item = Entity.Null;
            dragged = null;
            return;
        }
        // A weapon swap cancels the drag and clears the old status message.
        if (current != item)
        {
            item = current;
            dragged = null;
            status = "";
        }

        available.Clear();
        // Collecting into a set merges spells found on both the user and the character without
        // duplicates.
        WeaponSlots.CollectSpells(manager, user, available);
        WeaponSlots.CollectSpells(manager, player, available);
        ReadSkills(manager, map, spells);
        available.Clear();
        WeaponSlots.CollectWeaponSkills(manager, map, equippable, available);
        for (var i = 0; i < slots.Length; i++)
        {
            // A slot without a native mapping reads as the default id (hash 0) and shows as empty.
            var id = WeaponSlots.TryGetNativeSlot(i, out var nativeSlot)
                ? WeaponSlots.ReadSlot(manager, player, nativeSlot, false, out _) : default;
            slots[i] = id.GuidHash != 0 ? ReadLabel(map, id) : null;
            // A slotted ability whose prefab has WeaponAbilityData joins the weapon list even if
            // the collection step missed it.
            if (map.GuidToEntityMap.TryGetValue(id, out var skill) && manager.HasComponent<WeaponAbilityData>(skill))
            {
                available.Add(id);
            }
        }
        ReadSkills(manager, map, weaponSkills);
    }

    private void ReadSkills(EntityManager manager, PrefabLookupMap map, List<Skill> target)
    {
        target.Clear();
        foreach (var id in available)
        {
            // Only ids whose prefab has AbilityGroupInfo become list entries.
            if (map.GuidToEntityMap.TryGetValue(id, out var skill) && manager.HasComponent<AbilityGroupInfo>(skill))
            {
                target.Add(ReadLabel(map, id));
            }
        }
        // Sorted by display name, ignoring case.
        target.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
    }

    private Skill ReadLabel(PrefabLookupMap map, PrefabGUID id)
    {
        if (labels.TryGetValue(id, out var existing))
        {
            return existing;
        }
        // "AB_Blood_Rage_AbilityGroup" becomes "Blood Rage". An id with no name falls back to its
        // hash as invariant digits.
        var name = map.TryGetName(id, out var raw)
            ? raw.Replace("AB_", "", StringComparison.OrdinalIgnoreCase)
                .Replace("_AbilityGroup", "", StringComparison.OrdinalIgnoreCase).Replace('_', ' ')
            : id.GuidHash.ToString(CultureInfo.InvariantCulture);
        var skill = new Skill(id, name);
        labels[id] = skill;
        return skill;
    }

    /// <summary>Draws the weapon panel.</summary>
    public void OnGUI()
    {
        if (!WeaponSlotsClient.IsOpen)
        {
            return;
        }
        // OnGUI runs once per event. Only Repaint places icons, so the pool counter resets and is
        // trimmed only then.
        var repaint = Event.current.type == EventType.Repaint;
        if (repaint)
        {
            visibleImages = 0;
        }
        DrawPanel();
        if (repaint)
        {
            // If a page showed 5 icons and now shows 2, images 2 to 4 are disabled here.
            for (var i = visibleImages; i < images.Count; i++)
            {
                images[i].enabled = false;
            }
        }
    }

    private void DrawPanel()
    {
        // Width is capped at 704 with a 16 px margin on each side. The 418 px box is centered
        // vertically, no higher than y=10.
        var width = Mathf.Min(704f, Screen.width - 32f);
        var x = (Screen.width - width) / 2f;
        var y = Mathf.Max(10f, (Screen.height - 418f) / 2f);
        GUI.Box(new Rect(x, y, width, 418f), "");
        GUI.Label(new Rect(x + 18f, y + 10f, width - 116f, 24f), "Habilidades da arma");
        if (GUI.Button(new Rect(x + width - 90f, y + 10f, 72f, 24f), "Fechar"))
        {
            Close();
            return;
        }
        if (item == Entity.Null)
        {
            GUI.Label(new Rect(x + 18f, y + 58f, width - 36f, 24f), "Equipe uma arma para editar os três slots.");
            return;
        }

        var e = Event.current;
        // Three columns separated by 18 px margins and 9 px gaps: 54 = 2×18 + 2×9. At width 704
        // each column is about 216.7 px.
        var itemWidth = (width - 54f) / 3f;
        for (var i = 0; i < slots.Length; i++)
        {
            var rect = new Rect(x + 18f + i * (itemWidth + 9f), y + 44f, itemWidth, 67f);
            GUI.Box(rect, "");
            GUI.Label(new Rect(rect.x + 8f, rect.y + 4f, rect.width - 16f, 20f), SlotNames[i]);
            DrawSkill(new Rect(rect.x + 7f, rect.y + 25f, rect.width - 14f, 34f), slots[i]);
            // A left release over a slot during a drag sends the request. Use() consumes the
            // event, so the cancel check below does not see it again.
            if (dragged is not null && e.type == EventType.MouseUp && e.button == 0 && rect.Contains(e.mousePosition))
            {
                client?.Send(i, dragged.Id, weapon);
                dragged = null;
                status = "Solicitação enviada. Confira a barra ou a resposta no chat.";
                e.Use();
            }
            // Right-clicking sends the default group (hash 0) for that slot.
            if (e.type == EventType.MouseDown && e.button == 1 && rect.Contains(e.mousePosition))
            {
                client?.Send(i, default, weapon);
                e.Use();
            }
        }

        // The tab buttons reset the page only when they actually switch tabs.
        if (GUI.Button(new Rect(x + 18f, y + 119f, 100f, 24f), "Feitiços") && weaponTab)
        {
            weaponTab = false;
            page = 0;
        }
        if (GUI.Button(new Rect(x + 124f, y + 119f, 152f, 24f), "Habilidades da arma") && !weaponTab)
        {
            weaponTab = true;
            page = 0;
        }
        var list = weaponTab ? weaponSkills : spells;
        // With 25 entries, 24/12 = 2 gives three pages. With 0 entries, -1/12 truncates to 0,
        // leaving one empty page.
        var maximumPage = Mathf.Max(0, (list.Count - 1) / PageSize);
        // Clamps the page when the list has shrunk since the last frame.
        page = Mathf.Min(page, maximumPage);
        if (GUI.Button(new Rect(x + width - 130f, y + 119f, 38f, 24f), "‹"))
        {
            page = Mathf.Max(0, page - 1);
        }
        GUI.Label(new Rect(x + width - 84f, y + 120f, 44f, 24f), $"{page + 1}/{maximumPage + 1}");
        if (GUI.Button(new Rect(x + width - 48f, y + 119f, 30f, 24f), "›"))
        {
            page = Mathf.Min(maximumPage, page + 1);
        }

        for (var i = 0; i < PageSize && i + page * PageSize < list.Count; i++)
        {
            // Entry i goes to column i%3 and row i/3, with rows 50 px apart.
            var rect = new Rect(x + 18f + i % 3 * (itemWidth + 9f), y + 152f + i / 3 * 50f, itemWidth, 42f);
            var skill = list[i + page * PageSize];
            GUI.Box(rect, "");
            DrawSkill(rect, skill);
            // A left press on an entry starts dragging it.
            if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
            {
                dragged = skill;
                e.Use();
            }
        }
        // A release anywhere other than a slot cancels the drag.
        if (dragged is not null && e.type == EventType.MouseUp && e.button == 0)
        {
            dragged = null;
            e.Use();
        }
        GUI.Label(new Rect(x + 18f, y + 358f, width - 36f, 24f), list.Count == 0
            ? "Nenhuma habilidade disponível nesta lista." : "Arraste até um slot. Clique direito no slot para restaurar.");
        GUI.Label(new Rect(x + 18f, y + 384f, width - 36f, 24f), status);
        // The ghost follows the cursor and is drawn only on Repaint.
        if (dragged is not null && e.type == EventType.Repaint)
        {
            var point = e.mousePosition;
            var ghost = new Rect(point.x + 10f, point.y + 10f, 214f, 36f);
            GUI.Box(ghost, "");
            DrawSkill(ghost, dragged);
        }
    }

    private void DrawSkill(Rect rect, Skill? skill)
    {
        if (skill is null)
        {
            return;
        }
        var textInset = 8f;
        var icon = client?.ReadNativeIcon(skill.Id);
        if (icon is not null)
        {
            // Icons are placed only on Repaint, which keeps them in step with the counter reset in
            // OnGUI. The text still moves right for icons on every event.
            if (Event.current.type == EventType.Repaint)
            {
                DrawIcon(icon, rect.x + 21f, rect.center.y);
            }
            textInset = 41f;
        }
        GUI.Label(new Rect(rect.x + textInset, rect.center.y - 11f, rect.width - textInset - 5f, 22f), skill.Name);
    }

    private void DrawIcon(Sprite sprite, float x, float y)
    {
        // Created once, as a child of the panel, with a high sorting order so the icons appear
        // above other overlay canvases.
        if (iconCanvas == null)
        {
            var owner = new GameObject("WeaponSlotIcons");
            owner.transform.SetParent(transform, false);
            iconCanvas = owner.AddComponent<Canvas>();
            iconCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            iconCanvas.sortingOrder = 30000;
        }
        iconCanvas.enabled = true;
        // The pool grows by one image when this repaint has used every existing one.
        if (visibleImages == images.Count)
        {
            var iconObject = new GameObject("SkillIcon");
            iconObject.transform.SetParent(iconCanvas.transform, false);
            var created = iconObject.AddComponent<Image>();
            created.raycastTarget = false;
            created.preserveAspect = true;
            var rectTransform = created.rectTransform;
            // Anchored top-left. GUI y grows downward and anchored y grows upward, so y is negated
            // below.
            rectTransform.anchorMax = new Vector2(0, 1);
            rectTransform.anchorMin = new Vector2(0, 1);
            rectTransform.sizeDelta = new Vector2(32, 32);
            images.Add(created);
        }
        var image = images[visibleImages++];
        try
        {
            image.sprite = sprite;
            image.rectTransform.anchoredPosition = new Vector2(x, -y);
            image.enabled = true;
        }
        catch (Il2CppInterop.Runtime.ObjectCollectedException)
        {
            image.enabled = false;
        }
    }
}
