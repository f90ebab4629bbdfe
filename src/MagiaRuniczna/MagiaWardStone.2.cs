/*
 * Adds a one-per-stack material item cloned from the Crystal prefab, with Polish and English
 * texts, and the helpers that read, write and hand out a rune code kept in each item's custom
 * data. Register must run first: it adds the translations and subscribes OnVanilla, which
 * unsubscribes itself and calls Build once vanilla prefabs exist. Build edits the item's shared
 * data, adds it and sets Registered. IsOurs recognises the stone, RuneOf and SetRune read and
 * write its rune, and Give and GivePlain clone the prefab's item data and pass it to GiveOrDrop.
 */
namespace MagiaRuniczna;

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

internal static class MagiaWardStone
{
    /// <summary>
    /// Set true only at the end of Build, so it stays false if the Crystal base was missing or
    /// Build threw.
    /// </summary>
    internal static bool Registered;
    /// <summary>
    /// ItemDrop of the created item; Build writes its shared data.
    /// </summary>
    private static ItemDrop s_drop;

    public static void Register()
    {
        try
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            Dictionary<string, string> tl = new Dictionary<string, string>
            {
                { "item_magiaruniczna_wardstone", "Kamień strażniczy" },
                { "item_magiaruniczna_wardstone_desc", "Kamień strażniczy do Mocy Strażnika. Wytwórz w Kręgu (Tworzenie), wyryj runę w Zaklinaniu, postaw młotkiem – rozbiórka oddaje ten przedmiot." },
                { "piece_magiaruniczna_wardgun", "Zaklęty kamień strażniczy" },
                { "piece_magiaruniczna_wardgun_desc", "Kamień strażniczy z Mocą Strażnika. [E] bańka, przytrzymaj E – ładuj Zapas." },
            };
            string loc1 = "Polish";
            // AddTranslation takes the language by ref, so one local holds each language name in
            // turn.
            loc.AddTranslation(ref loc1, tl);
            loc1 = "English";
            loc.AddTranslation(ref loc1, new Dictionary<string, string>
            {
                { "item_magiaruniczna_wardstone", "Ward stone" },
                { "item_magiaruniczna_wardstone_desc", "Ward stone for Guardian's Power. Craft in the Circle (Create), engrave a rune in Enchant, place with the hammer – deconstructing returns this item." },
                { "piece_magiaruniczna_wardgun", "Enchanted ward stone" },
                { "piece_magiaruniczna_wardgun_desc", "Ward with Guardian's Power. [E] toggle, hold E to charge Stock." },
            });
            // Building waits for vanilla prefabs because the item is cloned from the Crystal
            // prefab.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
        }
        catch (Exception e)
        {
            MagiaRunicznaPlugin.Log?.LogWarning("WardStone: rejestracja " + e.Message);
        }
    }

    private static void OnVanilla()
    {
        // Unsubscribing before Build means Build runs at most once, even if the event is raised
        // again.
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
        try { Build(); }
        catch (Exception e) { MagiaRunicznaPlugin.Log?.LogError("WardStone: " + e); }
    }

    private static void Build()
    {
        ItemConfig icfg = new ItemConfig
        {
            Name = "$item_magiaruniczna_wardstone",
            Description = "$item_magiaruniczna_wardstone_desc",
            Weight = 2f,
            StackSize = 1,
        };
        CustomItem ci = new CustomItem("MagiaRuniczna_WardStone", "Crystal", icfg);
        // Without the Crystal base there is nothing to edit, and returning before AddItem leaves
        // Registered false.
        if (ci.ItemPrefab == null || ci.ItemDrop == null)
        {
            MagiaRunicznaPlugin.Log?.LogError("WardStone: brak bazy Crystal");
            return;
        }
        s_drop = ci.ItemDrop;
        ItemDrop.ItemData.SharedData sh = s_drop.m_itemData.m_shared;
        sh.m_name = "$item_magiaruniczna_wardstone";
        sh.m_description = "$item_magiaruniczna_wardstone_desc";
        sh.m_maxStackSize = 1;
        sh.m_maxQuality = 1;
        sh.m_useDurability = false;
        sh.m_teleportable = true;
        sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
        // The icon is taken from the guard_stone piece only when ZNetScene exists; on any failure
        // the error is logged and the item keeps the icons it was cloned with.
        try
        {
            if (ZNetScene.instance != null)
            {
                GameObject src = ZNetScene.instance.GetPrefab("guard_stone");
                Piece gp = src != null ? src.GetComponent<Piece>() : null;
                if (gp != null && gp.m_icon != null) sh.m_icons = new Sprite[] { gp.m_icon };
            }
        }
        catch (Exception ex) { MagiaLog.Site("MagiaWardStone.Icon", ex); }
        ItemManager.Instance.AddItem(ci);
        Registered = true;
        MagiaRunicznaPlugin.Log?.LogInfo("WardStone: przedmiot MagiaRuniczna_WardStone dodany.");
    }

    internal static bool IsOurs(ItemDrop.ItemData it)
    {
        // Either the name token or the drop prefab name is enough to count as a ward stone.
        return it != null && it.m_shared != null
            && (it.m_shared.m_name == MagiaWardStoneRules.Token
                || (it.m_dropPrefab != null && it.m_dropPrefab.name == MagiaWardStoneRules.PrefabName));
    }

    internal static int RuneOf(ItemDrop.ItemData it)
    {
        // Returns -1 when the item is not a stone, has no custom data or no rune key, the value is
        // not an integer, or MagiaWardGunRules.Valid rejects it; callers treat -1 as an unengraved
        // stone.
        if (!IsOurs(it) || it.m_customData == null) return -1;
        string v;
        if (!it.m_customData.TryGetValue(MagiaWardStoneRules.KeyRune, out v)) return -1;
        int code;
        if (!int.TryParse(v, out code) || !MagiaWardGunRules.Valid(code)) return -1;
        return code;
    }

    internal static void SetRune(ItemDrop.ItemData it, int rune)
    {
        // Null items and invalid codes are ignored silently; a valid code overwrites any earlier
        // rune, so a stone holds one rune.
        if (it == null || !MagiaWardGunRules.Valid(rune)) return;
        if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
        it.m_customData[MagiaWardStoneRules.KeyRune] = rune.ToString();
    }

    /// <summary>
    /// Clones the prefab's default item data and sets the drop prefab and a stack of 1, so the
    /// stone is recognised and drops as the right prefab. It then removes any rune key so that
    /// RuneOf reports -1.
    /// </summary>
    internal static bool GivePlain(Player p)
    {
        if (p == null || ObjectDB.instance == null) return false;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(MagiaWardStoneRules.PrefabName);
        if (prefab == null) return false;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        ItemDrop.ItemData data = drop.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = 1;
        if (data.m_customData != null) data.m_customData.Remove(MagiaWardStoneRules.KeyRune);
        return GiveOrDrop(p, prefab, data);
    }

    internal static bool Give(Player p, int rune)
    {
        // An invalid rune code gives nothing and returns false.
        if (p == null || !MagiaWardGunRules.Valid(rune) || ObjectDB.instance == null) return false;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(MagiaWardStoneRules.PrefabName);
        if (prefab == null) return false;
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        ItemDrop.ItemData data = drop.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = 1;
        SetRune(data, rune);
        // The name token is set only when the rune maps to a known gun definition.
        if (MagiaWardGunRules.Find(rune) != null && data.m_shared != null)
            data.m_shared.m_name = MagiaWardStoneRules.Token;
        return GiveOrDrop(p, prefab, data);
    }

    internal static bool GiveOrDrop(Player p, GameObject prefab, ItemDrop.ItemData data)
    {
        if (p == null || data == null) return false;
        Inventory inv = p.GetInventory();
        // The inventory is tried first; if AddItem refuses the item, it is spawned in the world
        // instead.
        if (inv != null && inv.AddItem(data)) return true;
        try
        {
            // Spawn point is 0.5 m above and 0.4 m in front of the player.
            Vector3 pos = p.transform.position + Vector3.up * 0.5f + p.transform.forward * 0.4f;
            ItemDrop drop = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity).GetComponent<ItemDrop>();
            // The spawned drop's item data is replaced with the prepared data, so its rune and
            // stack carry over; the method returns true even when the spawned object has no
            // ItemDrop.
            if (drop != null) { drop.m_itemData = data; drop.m_itemData.m_dropPrefab = prefab; }
            return true;
        }
        catch (Exception e) { MagiaLog.Site("MagiaWardStone.GiveOrDrop", e); return false; }
    }

    internal static ItemDrop.ItemData FindPlainIn(Inventory inv)
    {
        if (inv == null) return null;
        // Returns the first stone without a valid rune, in the order GetAllItems lists the items.
        foreach (ItemDrop.ItemData it in inv.GetAllItems())
            if (IsOurs(it) && RuneOf(it) < 0) return it;
        return null;
    }

    internal static ItemDrop.ItemData FindIn(Inventory inv)
    {
        if (inv == null) return null;
        // Returns the first stone whose rune passes validation.
        foreach (ItemDrop.ItemData it in inv.GetAllItems())
            if (IsOurs(it) && RuneOf(it) >= 0) return it;
        return null;
    }

    internal static string TooltipExtra(ItemDrop.ItemData it)
    {
        // For a non-stone or unengraved item RuneOf gives -1; the tooltip line appears only when
        // Find returns a gun for that code, otherwise null.
        MagiaWardGunRules.Gun g = MagiaWardGunRules.Find(RuneOf(it));
        return g == null ? null : ("Moc Strażnika: " + g.Name);
    }
}
