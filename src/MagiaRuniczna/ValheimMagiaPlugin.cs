/*
 * Tracks whether the player holds the rune book and whether it may cast, and builds the book's
 * recipe cost text. IsBookItem is the base test. GetBookItem, IsBookEquipped and SyncBookQuality
 * use it to find the book in the right hand, the left hand, the current weapon, the hidden swim
 * slots or the inventory. IsBookActingAs adds input, menu and bindrune blocks before checking the
 * active, unlocked rune. Switching runes raises MagiaBookCastGate's epoch counter. MagiaBookCosts
 * resolves recipe strings, parses them into name/amount pairs and formats them with have/need
 * counts, hiding unknown materials. MagiaBookEnchantStrip patches inventory loading and equipping
 * so book enchantments are stripped.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna.Core;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna {
/// <summary>
/// Księga run (GRIMUAR).
/// </summary>
public partial class GrimuarUI : MonoBehaviour
{
    /// <summary>
    /// Holds one reference row: a rune, its name, two label/text pairs, right-side text and a flag
    /// that marks the row as muted.
    /// </summary>
    internal sealed class RefRow
    {
        internal MagiaRuneId Rune;
        internal string Name;
        internal string Label1;
        internal string Text1;
        internal string Label2;
        internal string Text2;
        internal string Right;
        internal bool Muted;
    }
    internal sealed class TutPage
    {
        internal string Title;
        internal string Body;
        internal string Example;
        internal TutKind Kind;
    }
    private sealed class WhereDef
    {
        internal MagiaRuneId Id;
        internal string IdPl;
        internal string IdEn;
        internal string HandPl;
        internal string HandEn;
        internal string EPl;
        internal string EEn;
        internal string CirclePl;
        internal string CircleEn;
    }
    /// <summary>
    /// Pairs a button label with the action it runs; both are readonly, so they are fixed once the
    /// button is constructed.
    /// </summary>
    internal sealed class WorldBtn
    {
        internal readonly string Label;
        internal readonly Action Act;
        internal WorldBtn(string l, Action a)
        {
            Label = l;
            Act = a;
        }
    }
    /// <summary>
    /// Members take implicit values 0 to 11 in declaration order, so Eitr is 5, Grafika 7, Swiat 8
    /// and Funkcje 9.
    /// </summary>
    internal enum MainTab
    {
        Runy,
        Bindruny,
        Amulety,
        Bronie,
        Slupy,
        Eitr,
        Samouczek,
        Grafika,
        Swiat,
        Funkcje,
        Dziennik,
        Drzewka,
    }
    private struct RuneCard
    {
        internal string Glyph;
        internal string Name;
        internal string ShortName;
        internal string OneLiner;
        internal string LoreNordic;
        internal string HowItWorks;
        internal string ControlsE;
        internal string Troubleshoot;
        internal string Synergy;
        internal SynergyBond[] Bonds;
        internal string PrefabToken;
        internal string PrefabName;
        internal int IconIndex;
        internal MagiaRuneId StatsId;
        internal string[] LevelLines;
    }
    private struct SynergyBond
    {
        internal int PartnerIcon;
        internal string Short;
    }
    internal enum TutKind { Eitr, Select, Cast, Circles, Pillar, Bind, Enchant,
        GlyphTriangle, GlyphCircle, GlyphSquare, GlyphPentagram, Ship }
}
internal static class GrimuarTextCacheRules818
{
    /// <summary>
    /// A hit needs a non-negative rune (so -1 never hits), equal rune, section, language and font,
    /// widths within half a unit, and an age in [0, ttl). Example: at=10, now=12.5, ttl=3 gives age
    /// 2.5, a hit; now=9 gives a negative age, a miss; w=300.4 against 300 differs by 0.4 and still
    /// matches.
    /// </summary>
    internal static bool Hit(int rune, int section, bool en, float w, int font, float at, int wantRune, int wantSection, bool wantEn, float wantW, int wantFont, float now, float ttl)
    {
        return rune >= 0 && rune == wantRune && section == wantSection && en == wantEn && font == wantFont
            && Math.Abs(w - wantW) < 0.5f && now - at >= 0f && now - at < ttl;
    }
}
internal static class BookBookRules854
{
    /// <summary>
    /// True only for 5, 7, 8 and 9; any other value, negatives included, gives false.
    /// </summary>
    internal static bool IsSettings(int tab) { return tab == 7 || tab == 9 || tab == 5 || tab == 8; }
}

public static class MagiaBookAccess {
    /// <summary>
    /// IsBookItem compares item names against these two constants case-insensitively.
    /// </summary>
    public const string BookPrefabName = "MagiaRuniczna_KsiegaRun";
    public const string BookToken = "$item_magiaruniczna_ksiegarun";

    // If true, pretend the pause menu is open (dev only).
    private static bool s_testMenu;

    // Hidden stow slots while swimming (Humanoid fields).
    private static HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hidR;
    /// <summary>
    /// Both field accessors are built lazily on the first query made while swimming, and are then
    /// reused for every later call.
    /// </summary>
    private static HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hidL;

    /// <summary>
    /// True only when the rune book is the item.
    /// </summary>
    public static bool IsBookItem(ItemDrop.ItemData item)
    {
        // A null item or missing shared data never counts as the book.
        if (item?.m_shared == null) return false;
        var nm = item.m_shared.m_name ?? "";
        // The name token is accepted with or without its leading '$'; only when neither form
        // matches is the drop prefab's cached name checked.
        if (string.Equals(nm, BookToken, StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(nm, "item_magiaruniczna_ksiegarun", StringComparison.OrdinalIgnoreCase))
            return true;
        try
        {
            var prefab = item.m_dropPrefab;
            if (prefab != null
                && string.Equals(MagiaPrefabNameCache.Of(prefab), BookPrefabName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.IsBookItem#1", ex); }
        return false;
    }

    /// <summary>
    /// Returns the first rune book in hands, current weapon, or inventory.
    /// </summary>
    public static ItemDrop.ItemData GetBookItem(Player p)
    {
        if (p == null) return null;
        try
        {
            // Search order is right hand, left hand, current weapon, then inventory, and the first
            // match wins, so a held copy is preferred over one in the bag.
            if (IsBookItem(p.RightItem)) return p.RightItem;
            if (IsBookItem(p.LeftItem)) return p.LeftItem;
            var w = p.GetCurrentWeapon();
            if (IsBookItem(w)) return w;
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.GetBookItem#1", ex); }
        // This is a separate try block, so an exception in the hand checks still lets the
        // inventory scan run.
        try
        {
            var inv = p.GetInventory();
            if (inv == null) return null;
            foreach (var it in inv.GetAllItems())
                if (IsBookItem(it)) return it;
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.GetBookItem#2", ex); }
        return null;
    }

    /// <summary>
    /// True if the book is anywhere in the player's inventory.
    /// </summary>
    public static bool HasBookInInventory(Player p) => GetBookItem(p) != null;

    /// <summary>
    /// True if rune input is active: the book is equipped and the player is not building.
    /// </summary>
    public static bool InHandForInput(Player p)
    {
        if (p == null) return false;
        // Returns false while building even with the book in hand.
        return GateRule(IsBookEquipped(p), MagiaBuildGuard.Building());
    }

    /// <summary>
    /// Shared rule for rune input gates: book equipped and not building.
    /// </summary>
    internal static bool GateRule(bool bookEquipped, bool building)
        => bookEquipped && !building;

    /// <summary>
    /// True if the book is in the player's hands, current weapon, or hidden stow while swimming.
    /// </summary>
    public static bool IsBookEquipped(Player p)
    {
        if (p == null) return false;
        try
        {
            // Hand and weapon checks come first; the hidden slots only return items while
            // swimming, so on land only these count.
            if (IsBookItem(p.RightItem) || IsBookItem(p.LeftItem))
                return true;
            if (IsBookItem(p.GetCurrentWeapon()))
                return true;
            return IsBookItem(HiddenRight(p)) || IsBookItem(HiddenLeft(p));
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.L68", ex); return false; }
    }

    public static ItemDrop.ItemData HiddenRight(Player p)
    {
        try
        {
            // Returns null out of water, so the stowed items are only consulted while swimming.
            if (p == null || !p.IsSwimming()) return null;
            // Humanoid (not Player) — FieldRefAccess<Player, ...> throws.
            s_hidR ??= AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
            return s_hidR(p);
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.L76", ex); return null; }
    }

    public static ItemDrop.ItemData HiddenLeft(Player p)
    {
        try
        {
            if (p == null || !p.IsSwimming()) return null;
            s_hidL ??= AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
            return s_hidL(p);
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.L81", ex); return null; }
    }

    /// <summary>
    /// True if <paramref name="item"/> is the book and <paramref name="id"/> is the active,
    /// unlocked rune, with no rune drawing, glyph placement, open menu or active bindrune.
    /// </summary>
    public static bool IsBookActingAs(MagiaRuneId id, ItemDrop.ItemData item)
    {
        // Each block below returns false on its own; the book state is loaded only after all of
        // them pass.
        if (!MagiaBookItem.IsEnabled) return false;
        if (!IsBookItem(item)) return false;
        if (Player.m_localPlayer == null) return false;
        if (MagiaRuneDraw.Drawing) return false;
        if (MagiaGlyphPlace.BlocksInput) return false;   // drawing a glyph ring / placing a bindrune
        // Pause menu is open: rune casts must not run on stale input state.
        if (MenuBlocksRunes()) return false;
        if (MagiaBindrune.Active >= 0) return false;
        MagiaBookState.EnsureLoaded();
        // The rune must be both the one currently selected in the book and unlocked; a selected
        // but locked rune fails.
        bool active = MagiaBookState.Active == id && MagiaBookState.IsUnlocked(id);
        if (active)
        {
            try
            {
                // The log key includes the rune id, so each rune logs its first successful gate
                // once rather than on every check.
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.castgate." + id,
                    "Księga: cast-gate OK dla " + id + " L" + MagiaBookState.GetUnlock(id), LogLevel.Info);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.IsBookActingAs#1", ex); }
        }
        return active;
    }

    /// <summary>
    /// True if the pause menu or escape menu is open — rune casts are disabled then.
    /// </summary>
    public static bool MenuBlocksRunes()
    {
        // The test flag forces a block without querying the menu at all.
        if (s_testMenu) return true;
        try
        {
            return Menu.IsVisible();
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.MenuBlocksRunes", ex); return false; }
    }

    /// <summary>
    /// Test toggle for MenuBlocksRunes.
    /// </summary>
    internal static void TestMenu(bool open) => s_testMenu = open;

    /// <summary>
    /// Sets the held book's quality to the active rune's unlock level.
    /// </summary>
    public static void SyncBookQuality(Player p)
    {
        if (!MagiaBookItem.IsEnabled) return;
        if (p == null || !IsBookEquipped(p)) return;
        // While the inventory guard counter is positive, the quality is left untouched.
        if (MagiaBookInventory.InvGuard > 0) return;
        MagiaBookState.EnsureLoaded();
        // Only the hands and current weapon are searched here; the hidden swim slots that
        // IsBookEquipped accepts are not used, so a stowed book keeps its quality.
        var book = p.RightItem != null && IsBookItem(p.RightItem) ? p.RightItem
                 : p.LeftItem != null && IsBookItem(p.LeftItem) ? p.LeftItem : null;
        if (book == null)
        {
            try
            {
                book = p.GetCurrentWeapon();
                if (!IsBookItem(book)) book = null;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.L132", ex); book = null; }
        }
        if (book == null) return;

        // A rune whose unlock is below 1 still yields quality 1, for example unlock 0 gives 1 and
        // unlock 3 gives 3.
        int want = Mathf.Max(1, MagiaBookState.GetUnlock(MagiaBookState.Active));
        if (book.m_quality != want)
            book.m_quality = want;
        try
        {
            // When the shared max quality is below the highest unlock over all runes it is set to
            // 4, not to that unlock. Example: max 2 and highest unlock 3 give max 4.
            if (book.m_shared != null && book.m_shared.m_maxQuality < MaxOfAllUnlocks())
                book.m_shared.m_maxQuality = 4;
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.SyncBookQuality#1", ex); }
    }

    private static int MaxOfAllUnlocks()
    {
        int m = 1;
        // Scans rune ids 0 to 23; the result is clamped to 1..4, so with all runes at 0 it returns
        // 1.
        for (int i = 0; i < 24; i++)
            m = Mathf.Max(m, MagiaBookState.GetUnlock((MagiaRuneId)(byte)i));
        return Mathf.Clamp(m, 1, 4);
    }

    public static void OnActiveChanged(MagiaRuneId prev, MagiaRuneId next)
    {
        // Cancelling happens first and its failure is logged separately, so the log line and the
        // on-screen message still run.
        try { CancelInProgressCasts(); }
        catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.OnActiveChanged#1", ex); }
        MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.switch." + next,
            "Księga: aktywna runa = " + next + " (było " + prev + ")", LogLevel.Info);
        try
        {
            // Shows a centre message such as "◆ Name  L2" with the new rune's unlock level.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "◆ " + DisplayName(next) + "  L" + MagiaBookState.GetUnlock(next), 0, null);
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookAccess.OnActiveChanged#2", ex); }
    }

    public static string DisplayName(MagiaRuneId id)
    {
        var r = MrRunes.Get(id);
        // Falls back to the enum name when MrRunes has no entry for the id.
        return r == null ? id.ToString() : r.Name;
    }

    /// <summary>Rune name followed by its meaning.</summary>
    public static string DisplayNameMeaning(MagiaRuneId id)
    {
        var r = MrRunes.Get(id);
        // Without a rune entry this gives the same text as DisplayName, with no meaning appended.
        return r == null ? DisplayName(id) : r.Name + " — " + r.Meaning;
    }

    /// <summary>Call when switching runes — skip stray casts.</summary>
    public static void CancelInProgressCasts() => MagiaBookCastGate.RequestCancelAll();
}
public static class MagiaBookCastGate
{
    /// <summary>
    /// Only ever incremented; a saved Epoch value that differs from the current one shows that a
    /// cancel was requested since it was read.
    /// </summary>
    private static int s_cancelEpoch;

    public static int Epoch => s_cancelEpoch;

    public static void RequestCancelAll()
    {
        s_cancelEpoch++;
        // Also resets the cast-busy state, so a cancel clears both in one call.
        MagiaCastBusy.Reset();
    }
}
/// <summary>
/// Recipe costs for the book's rune levels and their display.
/// </summary>
public static class MagiaBookCosts
{
    /// <summary>
    /// Recipe text for a rune level: the rune's own recipe entry, then the rune plugin's
    /// per-level entry, then a fallback.
    /// </summary>
    public static string RecipeString(MagiaRuneId id, int level)
    {
        // Level is clamped to 1..4 before any lookup, so 0 becomes 1 and 7 becomes 4.
        level = Mathf.Clamp(level, 1, 4);
        try
        {
            // The rune's own entry wins at every level; a null value returns an empty string
            // instead of the fallback.
            var own = MagiaBookItem.OwnRecipe(id);
            if (own != null)
                return own.Value ?? "";
            var arr = RecipeArray(id);
            // Entries are indexed by level, so with level at least 1 the slot at index 0 is never
            // read; an array of length 5 covers levels 1 to 4.
            if (arr != null && level < arr.Length && arr[level] != null)
                return arr[level].Value ?? "";
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookCosts.RecipeString#1", ex); }
        // Reached when neither source has an entry or a lookup throws.
        return Fallback(id, level);
    }

    /// <summary>The paired rune plugin's per-level recipe entries.</summary>
    private static ConfigEntry<string>[] RecipeArray(MagiaRuneId id) => id switch
    {
        MagiaRuneId.Light => RuneOfLight.RuneOfLightPlugin.RecipeL,
        MagiaRuneId.Wunjo => RuneOfCalming.RuneOfCalmingPlugin.RecipeL,
        MagiaRuneId.Dance => RuneOfDanceMacabre.RuneOfDanceMacabrePlugin.RecipeL,
        MagiaRuneId.Shelter => RuneOfShelter.RuneOfShelterPlugin.RecipeL,
        MagiaRuneId.Berkano => RuneOfHealing.RuneOfHealingPlugin.RecipeL,
        MagiaRuneId.Isaz => RuneOfIsaz.RuneOfIsazPlugin.RecipeL,
        MagiaRuneId.Jeran => RuneOfJeran.RuneOfJeranPlugin.RecipeL,
        MagiaRuneId.Eihwaz => RuneOfEihwaz.RuneOfEihwazPlugin.RecipeL,
        MagiaRuneId.Kenaz => RuneOfKenaz.RuneOfKenazPlugin.RecipeL,
        MagiaRuneId.Raidho => RuneOfRaidho.RuneOfRaidhoPlugin.RecipeL,
        MagiaRuneId.Fehu => RuneOfFehu.RuneOfFehuPlugin.RecipeL,
        MagiaRuneId.Tiwaz => RuneOfTiwaz.RuneOfTiwazPlugin.RecipeL,
        MagiaRuneId.Ansuz => RuneOfAnsuz.RuneOfAnsuzPlugin.RecipeL,
        MagiaRuneId.Algiz => RuneOfAlgiz.RuneOfAlgizPlugin.RecipeL,
        MagiaRuneId.Mannaz => RuneOfMannaz.RuneOfMannazPlugin.RecipeL,
        MagiaRuneId.Uruz => RuneOfUruz.RuneOfUruzPlugin.RecipeL,
        MagiaRuneId.Thurisaz => RuneOfThurisaz.RuneOfThurisazPlugin.RecipeL,
        MagiaRuneId.Naudiz => RuneOfNaudiz.RuneOfNaudizPlugin.RecipeL,
        _ => null,
        };

    private static string Fallback(MagiaRuneId id, int level)
    {
        // A non-empty default from the rune's own recipe comes before the fixed strings.
        var ownDef = MagiaBookItem.OwnRecipeDefault(id);
        if (!string.IsNullOrEmpty(ownDef)) return ownDef;
        // Level 1 falls back to "Resin:4,Wood:4", and levels 2 to 4 fall back to
        // "Resin:6,Stone:4".
        return level == 1 ? "Resin:4,Wood:4" : "Resin:6,Stone:4";
    }

    /// <summary>
    /// Entries split on commas or semicolons and take the form Name:amount. A missing amount means
    /// 1, and an unparsable or non-positive amount drops the entry. Duplicates stay separate and
    /// text after a second colon is ignored. Example: "Resin:4; Wood ;Stone:x;A:2:3" gives Resin 4,
    /// Wood 1, A 2.
    /// </summary>
    public static List<KeyValuePair<string, int>> Parse(string text)
    {
        var list = new List<KeyValuePair<string, int>>();
        if (string.IsNullOrEmpty(text)) return list;
        foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Trim().Split(':');
            if (kv.Length >= 1)
            {
                var name = kv[0].Trim();
                int amt = 1;
                if (kv.Length >= 2) int.TryParse(kv[1].Trim(), out amt);
                if (!string.IsNullOrEmpty(name) && amt > 0)
                    list.Add(new KeyValuePair<string, int>(name, amt));
            }
        }
        return list;
    }

    /// <summary>
    /// True if a level-2+ forge stands within 12 m of the player (always true below level 1
    /// or without a player).
    /// </summary>
    public static bool RaidhoForgeGateOk(Player p, int targetLevel)
    {
        // Targets below level 1, or no player, pass without checking for a forge.
        if (targetLevel < 1 || p == null) return true;
        try
        {
            // The static station list is read by reflection on every call; if it cannot be found
            // the gate closes and a warning is logged once.
            var stations = AccessTools.Field(typeof(CraftingStation), "m_allStations")?.GetValue(null) as IEnumerable;
            if (stations == null)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "raidho.gate.nostations",
                    "Raidho: brak listy stacji – bramka kuźni zamknięta", LogLevel.Warning);
                return false;
            }
            var pos = p.transform.position;
            // Each element is cast to CraftingStation; a failing cast lands in the catch and
            // closes the gate.
            foreach (CraftingStation st in stations)
            {
                if (st == null || !IsForge(st)) continue;
                // Stations beyond 12 m are skipped; the first forge in range at level 2 or higher
                // opens the gate.
                if (Vector3.Distance(pos, st.transform.position) > 12f) continue;
                if (st.GetLevel(true) >= 2) return true;
            }
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookCosts.L111", ex); return false; }
        return false;
    }

    internal static bool IsForge(CraftingStation st)
    {
        if (st == null) return false;
        // A forge matches by its exact name token or by its object name, cut at "(Clone)", trimmed
        // and compared case-insensitively; for example "forge(Clone)" becomes "forge".
        if (string.Equals(st.m_name, "$piece_forge", StringComparison.Ordinal)) return true;
        var nm = st.name ?? "";
        int cut = nm.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cut >= 0) nm = nm.Substring(0, cut);
        return string.Equals(nm.Trim(), "forge", StringComparison.OrdinalIgnoreCase);
    }

    public static ItemDrop.ItemData ResolveItemData(string prefabName)
    {
        // Returns null for an empty name, before ObjectDB exists, for an unknown prefab or for a
        // prefab without an ItemDrop.
        if (string.IsNullOrEmpty(prefabName) || ObjectDB.instance == null) return null;
        try
        {
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) return null;
            var drop = prefab.GetComponent<ItemDrop>();
            return drop != null ? drop.m_itemData : null;
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookCosts.L126", ex); return null; }
    }

    public static string SharedToken(string prefabName)
    {
        var data = ResolveItemData(prefabName);
        if (data?.m_shared != null && !string.IsNullOrEmpty(data.m_shared.m_name))
            return data.m_shared.m_name;
        return null;
    }

    /// <summary>True if the player knows the material (or there is nothing to hide).</summary>
    public static bool IsMaterialKnown(Player p, string prefabName)
    {
        // Without a player, without a resolvable token, or when the check throws, the material is
        // shown rather than hidden.
        if (p == null) return true;
        var token = SharedToken(prefabName);
        if (string.IsNullOrEmpty(token)) return true;
        try { return p.IsMaterialKnown(token); }
        catch (Exception ex) { MagiaLog.Site("MagiaBookCosts.L143", ex); return true; }
    }

    public static string LocalizePrefab(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return "?";
        try
        {
            var data = ResolveItemData(prefabName);
            if (data?.m_shared != null && !string.IsNullOrEmpty(data.m_shared.m_name))
            {
                var token = data.m_shared.m_name;
                // Without a localization instance the raw name token is returned.
                return Localization.instance != null ? Localization.instance.Localize(token) : token;
            }
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookCosts.LocalizePrefab#1", ex); }
        // Names that do not resolve to an item are shown as given.
        return prefabName;
    }

    public static string DisplayName(Player p, string prefabName)
        => IsMaterialKnown(p, prefabName) ? LocalizePrefab(prefabName) : "???";

    public static string FormatReq(Player p, string prefabName, int amount)
        => DisplayName(p, prefabName) + "×" + amount;

    public static string FormatReqHaveNeed(Player p, string prefabName, int need)
    {
        int have = MagiaBookInventory.CountPrefabCached(p, prefabName);
        var name = DisplayName(p, prefabName);
        // Green when the player has enough, orange otherwise. Example: have 3, need 4 gives
        // "<color=#df9f7a>Name 3/4</color>".
        var color = have >= need ? "#8fdf8f" : "#df9f7a";
        return "<color=" + color + ">" + name + " " + have + "/" + need + "</color>";
    }

    /// <summary>
    /// Requirements with have/need counts; when the visible text exceeds <paramref name="maxLen"/>,
    /// a plain list without counts is used and cut with an ellipsis.
    /// </summary>
    public static string FormatReqs(Player p, List<KeyValuePair<string, int>> reqs, int maxLen = 0)
    {
        if (reqs == null || reqs.Count == 0) return "?";
        var sb = new StringBuilder();
        for (int i = 0; i < reqs.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(FormatReqHaveNeed(p, reqs[i].Key, reqs[i].Value));
        }
        var result = sb.ToString();
        // Tags are stripped so the colour markup does not count toward the length limit.
        var visible = Regex.Replace(result, "<[^>]+>", "");
        // A maxLen of 0 or less disables shortening.
        if (maxLen <= 0 || visible.Length <= maxLen) return result;

        sb = new StringBuilder();
        for (int i = 0; i < reqs.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(FormatReq(p, reqs[i].Key, reqs[i].Value));
        }
        result = sb.ToString();
        // The cut keeps maxLen-1 characters plus the ellipsis, for example maxLen 10 gives 9
        // characters and "…". maxLen 1 still keeps one character, giving two in total.
        if (result.Length > maxLen)
            result = result.Substring(0, Math.Max(1, maxLen - 1)) + "…";
        return result;
    }

    /// <summary>Replaces item names in the text with localized names, or "???" when unknown.</summary>
    public static string RedactUnknownInText(Player p, string text)
    {
        if (string.IsNullOrEmpty(text) || p == null) return text ?? "";
        try
        {
            // Matches whole capitalised words of letters and digits. Words under 3 characters,
            // fixed non-item words, rune names and tokens, and names that resolve to no item stay
            // unchanged.
            return Regex.Replace(text, @"\b([A-Z][A-Za-z0-9]+)\b", m =>
            {
                var word = m.Groups[1].Value;
                if (word.Length < 3 || IsNonItemWord(word)) return word;
                if (ResolveItemData(word) == null) return word;
                return IsMaterialKnown(p, word) ? LocalizePrefab(word) : "???";
            });
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookCosts.L233", ex); return text; }
    }

    internal static bool IsNonItemWord(string tok)
    {
        // Fixed words are checked first, then every rune's name and token, all compared
        // case-sensitively.
        if (s_nonItem.Contains(tok)) return true;
        foreach (var r in MrRunes.All)
            if (r.Name == tok || r.Token == tok) return true;
        return false;
    }

    /// <summary>
    /// The set uses the default comparer, so matching is case-sensitive and only the exact
    /// spellings listed are kept.
    /// </summary>
    private static readonly HashSet<string> s_nonItem = new HashSet<string> {
        "LPM","PPM","CD","Eitr","TerrainOp","Limit","IronGate","Valheim","Macabre","Healing" };
}
internal static class MagiaBookEnchantStrip
{
    /// <summary>
    /// Adds a postfix to Inventory.Load(ZPackage) and a prefix to Humanoid.EquipItem(ItemData,
    /// bool). A method that is not found skips only its own patch, but an exception stops any patch
    /// not yet applied.
    /// </summary>
    internal static void Apply(Harmony h)
    {
        try
        {
            var m = AccessTools.Method(typeof(Inventory), nameof(Inventory.Load),
                new[] { typeof(ZPackage) });
            if (m != null)
                h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaBookEnchantStrip), nameof(LoadPost)));
            var em = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipItem),
                new[] { typeof(ItemDrop.ItemData), typeof(bool) });
            if (em != null)
                h.Patch(em, prefix: new HarmonyMethod(typeof(MagiaBookEnchantStrip), nameof(EquipPre)));
        }
        catch (Exception ex) { MagiaLog.Site("MagiaBookEnchantStrip.Apply", ex); }
    }

    /// <summary>Sweep, callable after an inventory is loaded.</summary>
    internal static int Sweep(Inventory inv)
    {
        // Returns how many items StripBook reported as changed; a null inventory or item list
        // gives 0.
        if (inv == null) return 0;
        int n = 0;
        var all = inv.GetAllItems();
        if (all == null) return 0;
        foreach (var it in all)
            if (MagiaEnchant.StripBook(it)) n++;
        return n;
    }

    /// <summary>Inventory.Load postfix — sweeps the loaded inventory.</summary>
    private static void LoadPost(Inventory __instance)
    {
        // The swept count is discarded here, and a failure is only logged, so loading itself
        // continues.
        try { Sweep(__instance); }
        catch (Exception ex) { MagiaLog.Site("MagiaBookEnchantStrip.Load", ex); }
    }

    /// <summary>Humanoid.EquipItem prefix — strips the item before it is equipped.</summary>
    private static void EquipPre(ItemDrop.ItemData item)
    {
        // Runs before the equip logic; a failure is logged, and because this prefix returns void
        // the original EquipItem still runs.
        try { MagiaEnchant.StripBook(item); }
        catch (Exception ex) { MagiaLog.Site("MagiaBookEnchantStrip.Equip", ex); }
    }
}
}
