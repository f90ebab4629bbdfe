/*
 * Runs scripted in-world test scenes as Unity coroutines, along with the helpers they share.
 * InWorld970 waits for the local player and ZNetScene, empties the inventory, installs a Harmony
 * prefix on MagiaStudnia963Piece.Eval and searches for a dry, flat Meadows start point. It then
 * yields each scene coroutine in turn. JotunNazwy963 checks that the rainbow-tree piece, wood and
 * sapling names contain "Jotun", and JotunMlot963 opens the hammer build menu on a tag whose name
 * contains "Jotun". Scenes share the static fields s_P, s_f, s_right and s_back, and they add to
 * the s_ok970/s_bad970 counters. Most steps sit in their own try/catch and report through
 * MagiaLog.Site, so a failing step does not stop the sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna;

internal static partial class MagiaSwiat955
{
    /// <summary>
    /// Spawns the tree 20 m to the right of P, moved toward a forest point by FindForestNoon963,
    /// and gives the player one wood and one sapling. It then compares the localized names and
    /// takes three Shot steps: a close-up, a wide view, and the open inventory with the names shown
    /// in the centre of the screen.
    /// </summary>
    private static IEnumerator JotunNazwy963(Player pl, Vector3 P, Vector3 f, Vector3 right)
    {
        // Declared outside the try so later blocks can reach it across yields. C# does not allow
        // yield return inside a try that has a catch, which is why each step is a separate try
        // with the yields between them. If spawning throws, tree stays null, the camera blocks are
        // skipped and the shots still run.
        GameObject tree = null;
        try
        {
            SkyClearNoon962();
            Vector3 g = Ground961(FindForestNoon963(P + right * 20f));
            R("jotun drzewo spawn biom=" + Biome961(g));
            tree = Tmp(MagiaTeczoweDrzewo960.SpawnAt(g, 2, true));
            if (pl != null)
            {
                Give(pl, "MagiaRuniczna_TeczoweDrewno", 1);
                Give(pl, "MagiaRuniczna_SadzonkaTeczowa", 1);
            }
            string wood = Loc("$item_mr960_teczowe_drewno");
            string tname = Loc("$piece_mr960_teczowe_drzewo");
            string sap = Loc("$item_mr960_sadzonka_teczowa");
            ItemDrop.ItemData wd = Find(pl, "MagiaRuniczna_TeczoweDrewno");
            ItemDrop.ItemData sp = Find(pl, "MagiaRuniczna_SadzonkaTeczowa");
            // Names read from the items actually in the inventory. They are empty when Find
            // returns nothing, and only non-empty names are localized.
            string hud = wd != null && wd.m_shared != null ? wd.m_shared.m_name : "";
            string hus = sp != null && sp.m_shared != null ? sp.m_shared.m_name : "";
            if (!string.IsNullOrEmpty(hud)) hud = Loc(hud);
            if (!string.IsNullOrEmpty(hus)) hus = Loc(hus);
            R("jotun nazwy: drzewo=[" + tname + "] drewno=[" + wood + " / " + hud +
              "] sadzonka=[" + sap + " / " + hus + "] prefaby=" +
              "MagiaRuniczna_TeczoweDrzewo,MagiaRuniczna_TeczoweDrewno,MagiaRuniczna_SadzonkaTeczowa");
            // ok needs all three Loc results to be non-null and to contain "Jotun", ignoring case.
            // The inventory names hud and hus are only reported, never checked.
            bool ok = wood != null && wood.IndexOf("Jotun", StringComparison.OrdinalIgnoreCase) >= 0 &&
                      tname != null && tname.IndexOf("Jotun", StringComparison.OrdinalIgnoreCase) >= 0 &&
                      sap != null && sap.IndexOf("Jotun", StringComparison.OrdinalIgnoreCase) >= 0;
            R("jotun nazwy: " + (ok ? "OK" : "NIE zgadzają się z Jotun"));
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.Nazwy", e); R("jotun nazwy: wyjątek " + e.Message); }
        try
        {
            if (tree != null)
            {
                // Close-up: the look target is 2.1 m above the tree base, and the camera sits 4.4
                // m back along f, 1.4 m to the right and 0.8 m above the target.
                Vector3 lk = tree.transform.position + Vector3.up * 2.1f;
                Cam(lk - f * 4.4f + right * 1.4f + Vector3.up * 0.8f, lk);
                // The player is parked 22 m forward of the tree, on the opposite side from the
                // camera, which sits back along -f.
                if (pl != null) Park(pl, tree.transform.position + f * 22f + Vector3.up * 0.2f);
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.PienCam", e); }
        yield return new WaitForSeconds(0.5f);
        yield return Shot("t24_jotun_pien_dzien");
        try
        {
            if (tree != null)
            {
                // Wide shot: the target is raised to 8 m, and the camera sits 18 m back, 2 m to
                // the right and 6 m above it.
                Vector3 lk = tree.transform.position + Vector3.up * 8f;
                Cam(lk - f * 18f + right * 2f + Vector3.up * 6f, lk);
                if (pl != null) Park(pl, tree.transform.position + f * 22f + Vector3.up * 0.2f);
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.NazwyCam", e); }
        yield return new WaitForSeconds(0.5f);
        yield return Shot("t24_jotun_drzewo");
        try
        {
            InventoryGui ig = InventoryGui.instance;
            if (ig != null && pl != null)
            {
                // The HUD is un-hidden before the inventory is shown.
                if (Hud.instance != null) Hud.instance.m_userHidden = false;
                ig.Show(null, 1);
            }
            // These Polish fallbacks stay in use when Localization.instance is null or Localize
            // throws; otherwise the localized keys overwrite them.
            string hWood = "Jotunowe drewno", hTree = "Jotunowe Drzewo", hSap = "Sadzonka Jotunowego Drzewa";
            try
            {
                if (Localization.instance != null)
                {
                    hTree = Localization.instance.Localize("$piece_mr960_teczowe_drzewo");
                    hWood = Localization.instance.Localize("$item_mr960_teczowe_drewno");
                    hSap = Localization.instance.Localize("$item_mr960_sadzonka_teczowa");
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.LocMsg", e); }
            if (pl != null) pl.Message(MessageHud.MessageType.Center, hTree + "  /  " + hWood + "  /  " + hSap);
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.Inv", e); }
        yield return new WaitForSeconds(0.9f);
        yield return Shot("t24b_jotun_drewno_sadzonka");
        // The inventory is hidden after the shot so it does not stay open into the next scene.
        try { if (InventoryGui.instance != null) InventoryGui.instance.Hide(); }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.InvHide", e); }
    }

    /// <summary>
    /// Equips a hammer, gives 50 wood, and marks each piece in MagiaTeczowe960Rules.Pieces as known
    /// through AddKnownPiece. It then opens piece selection, switches to list 1, types "Jotun" into
    /// the search field and selects the first tag whose localized name contains "Jotun", before one
    /// Shot.
    /// </summary>
    private static IEnumerator JotunMlot963(Player pl, Vector3 P, Vector3 f, Vector3 right)
    {
        try
        {
            SkyClearNoon962();
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
            try { if (InventoryGui.instance != null) InventoryGui.instance.Hide(); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotInv0", e); }
            // Clears the centre message text and fades it to zero alpha at once, so any earlier
            // centre message is not in the frame.
            try { if (MessageHud.instance != null && MessageHud.instance.m_messageCenterText != null)
            { MessageHud.instance.m_messageCenterText.text = ""; MessageHud.instance.m_messageCenterText.CrossFadeAlpha(0f, 0f, true); } }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotMsg", e); }
            if (pl != null)
            {
                Give(pl, "Hammer", 1);
                Give(pl, "MagiaRuniczna_TeczoweDrewno", 50);
                ItemDrop.ItemData hm = Find(pl, "Hammer");
                if (hm != null) pl.EquipItem(hm);
                try
                {
                    if (ZNetScene.instance != null)
                        foreach (var e in MagiaTeczowe960Rules.Pieces)
                        {
                            GameObject gop = ZNetScene.instance.GetPrefab(e.Prefab);
                            Piece pc = gop != null ? gop.GetComponent<Piece>() : null;
                            // AddKnownPiece is called through Traverse. Entries whose prefab or
                            // Piece component is missing are skipped.
                            if (pc != null) Traverse.Create(pl).Method("AddKnownPiece", new object[] { pc }).GetValue();
                        }
                }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotKnown", e); }
                // The player is parked on the ground 22 m forward of P, while the camera sits 4 m
                // behind P.
                Park(pl, Ground961(P + f * 22f + Vector3.up * 0.2f));
            }
            Cam(P - f * 4f + Vector3.up * 2.2f, P + Vector3.up * 1.2f);
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotGive", e); }
        yield return new WaitForSeconds(1.2f);
        // Toggles only when selection is not already visible, since toggling an open menu would
        // close it.
        try { if (Hud.instance != null && !Hud.IsPieceSelectionVisible()) Hud.instance.TogglePieceSelection(); }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotToggle", e); }
        yield return new WaitForSeconds(0.4f);
        try
        {
            BuildUi bu = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (bu != null)
            {
                bu.SelectPieceList(1, false); // 1 = materiały
                // The search field's text is set through its reflected "text" property, then
                // UpdateSearch is called with the same string. A failure here is logged without
                // abandoning the tab selection.
                try { object f0 = Traverse.Create(bu).Field("m_searchField").GetValue();
                    if (f0 != null) { var pi = f0.GetType().GetProperty("text"); if (pi != null) pi.SetValue(f0, "Jotun", null); }
                    Traverse.Create(bu).Method("UpdateSearch", new object[] { "Jotun" }).GetValue(); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotSearch", e); }
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotTab", e); }
        yield return new WaitForSeconds(0.35f);
        // Lista Jotun = tag Materials; wybór wyłącznie przez API PieceTagList.
        try
        {
            BuildUi bu = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (bu != null)
            {
                // Index 1 of m_pieceLists is the same list chosen by SelectPieceList(1) above.
                var ls = Traverse.Create(bu).Field("m_pieceLists").GetValue<System.Collections.IList>();
                // int.MinValue marks "no Jotun tag found". In that case SetCurrentTag is skipped
                // and the report prints that value as the id.
                int tagId = int.MinValue; string lab = "";
                if (ls != null && ls.Count > 1)
                {
                    object L = ls[1]; int tc = 0;
                    // tc stays 0 if TagCount cannot be read, so the loop does not run.
                    try { tc = (int)L.GetType().GetProperty("TagCount").GetValue(L, null); }
                    catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotTags", e); }
                    for (int i = 0; i < tc; i++)
                    {
                        string t = ""; try { t = (string)L.GetType().GetMethod("GetTagDisplayName").Invoke(L, new object[] { i }); }
                        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotTagName", e); }
                        string tr = t ?? ""; try { if (Localization.instance != null && !string.IsNullOrEmpty(tr)) tr = Localization.instance.Localize(tr); }
                        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotLoc", e); }
                        // The first matching tag wins and the loop breaks. If GetTagIdByIndex
                        // throws, lab is still set but tagId keeps the int.MinValue marker.
                        if (!string.IsNullOrEmpty(tr) && tr.IndexOf("Jotun", StringComparison.OrdinalIgnoreCase) >= 0)
                        { try { tagId = (int)L.GetType().GetMethod("GetTagIdByIndex").Invoke(L, new object[] { i }); } catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotTagId", e); } lab = tr; break; }
                    }
                }
                if (tagId != int.MinValue) try { Traverse.Create(bu).Method("SetCurrentTag", new object[] { tagId, true }).GetValue(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotSetTag", e); }
                R("jotun młotek: materiały, znacznik=[" + lab + "] id=" + tagId + ", menu " + (Hud.IsPieceSelectionVisible() ? "otwarte" : "NIE otwarte"));
            }
            else R("jotun młotek: brak BuildUi");
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotOpen", e); R("jotun młotek: wyjątek " + e.Message); }
        yield return new WaitForSeconds(0.8f);
        // Menu visibility is reported again just before the shot, to show whether the menu closed
        // during the waits.
        R("jotun młotek przed zrzutem: menu " + (Hud.IsPieceSelectionVisible() ? "otwarte" : "NIE otwarte"));
        yield return Shot("t25_jotun_mlot_menu");
        try { Hud.HidePieceSelection(); }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotHide", e); }
        try { if (InventoryGui.instance != null) InventoryGui.instance.Hide(); }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat963.MlotInv", e); }
    }

    // ------------------------------------------------------- pomocnicze 0.42.219

    private static void OK970(string s) { s_ok970++; R("OK   " + s); }
    /// <summary>
    /// OK970 and BAD970 increment the counters that InWorld970 prints in its final WYNIK line.
    /// </summary>
    private static void BAD970(string s) { s_bad970++; R("BŁĄD " + s); }

    /// <summary>
    /// Harmony prefix for Eval. While s_forceReady970 is set, it forces the result to Ready and
    /// returns false, so the original Eval is skipped; otherwise it returns true and Eval runs
    /// normally.
    /// </summary>
    private static bool EvalPre970(ref MagiaStudnia963Rules.RowState __result)
    {
        if (!s_forceReady970) return true;
        __result = MagiaStudnia963Rules.RowState.Ready;
        return false;
    }

    /// <summary>
    /// Reads ZDOMan's m_objectsByID dictionary by reflection. On an exception it returns a new
    /// empty dictionary, so callers simply iterate nothing.
    /// </summary>
    private static Dictionary<ZDOID, ZDO> AllZ970()
    {
        try { return Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>(); }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat970.AllZ", e); return new Dictionary<ZDOID, ZDO>(); }
    }

    // Skrót prefabów z komponentem Character — prefabów, nie jednostek świata
    private static HashSet<int> CharHashes970()
    {
        // Built on the first call and reused afterwards. The prefab named "Player" is excluded, so
        // player ZDOs are never treated as characters.
        if (s_charH970 != null) return s_charH970;
        s_charH970 = new HashSet<int>();
        try
        {
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
                if (p != null && p.name != "Player" && p.GetComponent<Character>() != null)
                    s_charH970.Add(("" + p.name).GetStableHashCode());
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat970.CharH", e); }
        return s_charH970;
    }

    /// <summary>
    /// Takes a snapshot of the ids of character ZDOs, to be passed later as before to NewChars970.
    /// </summary>
    private static HashSet<ZDOID> SnapChars970()
    {
        HashSet<int> ch = CharHashes970();
        HashSet<ZDOID> ids = new HashSet<ZDOID>();
        foreach (KeyValuePair<ZDOID, ZDO> kv in AllZ970())
            if (kv.Value != null && ch.Contains(kv.Value.GetPrefab())) ids.Add(kv.Key);
        return ids;
    }

    /// <summary>
    /// Returns the character ZDOs whose id is not in before. For example, before {A,B} and now
    /// {A,B,C} gives [C].
    /// </summary>
    private static List<ZDO> NewChars970(HashSet<ZDOID> before)
    {
        HashSet<int> ch = CharHashes970();
        List<ZDO> r = new List<ZDO>();
        foreach (KeyValuePair<ZDOID, ZDO> kv in AllZ970())
            if (kv.Value != null && ch.Contains(kv.Value.GetPrefab()) && !before.Contains(kv.Key))
                r.Add(kv.Value);
        return r;
    }

    private static string PrefabName970(ZDO z)
    {
        try
        {
            GameObject p = ZNetScene.instance.GetPrefab(z.GetPrefab());
            // Falls back to the numeric hash as text when no prefab matches, and to "?" on an
            // exception.
            return p != null ? p.name : "" + z.GetPrefab();
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat970.PfName", e); return "?"; }
    }

    private static void KillZ970(ZDO z)
    {
        try
        {
            // Null or invalid ZDOs are ignored. When a loaded instance exists, its GameObject goes
            // through Kill. Otherwise the local session takes ownership before DestroyZDO is
            // called.
            if (z == null || !z.IsValid()) return;
            ZNetView zv = ZNetScene.instance.FindInstance(z);
            if (zv != null) { Kill(zv.gameObject); return; }
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat970.KillZ", e); }
    }

    private static void Creator970(GameObject go, Player pl)
    {
        try
        {
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            // Stores the player's ID as creator. pl must be non-null, or the exception is caught
            // and logged.
            if (nv != null && nv.GetZDO() != null) nv.GetZDO().Set(ZDOVars.s_creator, pl.GetPlayerID());
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Creator", e); }
    }

    private static void ClearInv970(Player pl)
    {
        try
        {
            Inventory inv = pl.GetInventory();
            try { pl.UnequipAllItems(); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Unequip", e); }
            // ToList copies the items so RemoveItem does not change the collection being
            // enumerated; RemoveAll then clears whatever remains.
            foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                inv.RemoveItem(it);
            inv.RemoveAll();
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat970.ClearInv", e); }
    }

    /// <summary>
    /// Sum of stack sizes across the inventory, or 0 when reading it fails.
    /// </summary>
    private static int InvTotal970(Player pl)
    {
        int s = 0;
        try { foreach (ItemDrop.ItemData i in pl.GetInventory().GetAllItems()) s += i.m_stack; }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat970.InvTotal", e); }
        return s;
    }

    /// <summary>
    /// Counts stacks whose drop prefab matches any cost's Item or Alt, or any enemy trophy when a
    /// cost has AnyTrophy. The used flag makes an item count once even if it matches several costs.
    /// </summary>
    private static int CostCount970(Player pl, MagiaStudnia963Rules.EventSpec ev)
    {
        int n = 0;
        try
        {
            foreach (ItemDrop.ItemData i in pl.GetInventory().GetAllItems())
            {
                if (i == null || i.m_dropPrefab == null) continue;
                string p = i.m_dropPrefab.name;
                bool used = false;
                foreach (MagiaStudnia963Rules.Cost c in ev.Costs)
                    if ((c.AnyTrophy && MagiaStudnia963Rules.IsEnemyTrophy(p)) ||
                        p == c.Item || p == c.Alt) used = true;
                if (used) n += i.m_stack;
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat970.CostCount", e); }
        return n;
    }

    private static void GiveCosts970(Player pl, MagiaStudnia963Rules.EventSpec ev, string trophy)
    {
        foreach (MagiaStudnia963Rules.Cost c in ev.Costs)
        {
            // An AnyTrophy cost is given as the supplied trophy, or TrophyBoar when none is
            // supplied, with at least 1 even if Amount is 0.
            if (c.AnyTrophy) Give(pl, string.IsNullOrEmpty(trophy) ? "TrophyBoar" : trophy, Math.Max(1, c.Amount));
            else Give(pl, c.Item, c.Amount);
        }
    }

    private static float Wl970()
    {
        // Uses 30 as the water level when ZoneSystem is not available.
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }

    /// <summary>
    /// Tries ZoneSystem ground height first, then WorldGenerator. The y = -1000 fallback fails the
    /// above-water test in DryFlat970.
    /// </summary>
    private static Vector3 G970(Vector3 p)
    {
        try
        {
            float h;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out h))
                return new Vector3(p.x, h, p.z);
            if (WorldGenerator.instance != null)
                return new Vector3(p.x, WorldGenerator.instance.GetHeight(p.x, p.z), p.z);
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat970.G", e); }
        return new Vector3(p.x, -1000f, p.z);
    }

    // Miejsce do montażu: nad wodą, biom Meadows, płasko w promieniu flatR.
    private static bool DryFlat970(Vector3 p, float flatR)
    {
        // p must be at least 1.5 m above water and in Meadows. Eight samples at 45° steps on
        // radius flatR must each be at least 1 m above water and within 1.2 m of p.y. Example:
        // with wl 30 and p.y 31.6, a sample at 33.0 differs by 1.4 m and fails.
        float wl = Wl970();
        if (p.y < wl + 1.5f) return false;
        if (Biome961(p) != Heightmap.Biome.Meadows) return false;
        for (int k = 0; k < 8; k++)
        {
            Vector3 q = G970(p + Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward * flatR);
            if (q.y < wl + 1.0f || Mathf.Abs(q.y - p.y) > 1.2f) return false;
        }
        return true;
    }

    // Najpierw szuka punktu, który ma także zapas od drzew i budowli świata.
    private static Vector3 FindDry970(Vector3 from, float treeRadius, float flatR)
    {
        Vector3 center = G970(from);
        Vector3 fallback = Vector3.zero;
        bool found = false;
        // Searches rings every 12 m out to 600 m, with max(8, r/6) samples per ring: r=12 gives 8,
        // r=96 gives 16, r=600 gives 100. The first dry point becomes the fallback. The search
        // returns the first point that is also clear of trees within treeRadius and of world
        // pieces within 10 m.
        for (int r = 0; r <= 600; r += 12)
        {
            int n = r == 0 ? 1 : Mathf.Max(8, r / 6);
            for (int k = 0; k < n; k++)
            {
                Quaternion q = Quaternion.Euler(0f, k * (360f / n), 0f);
                Vector3 c = G970(center + q * Vector3.forward * r);
                if (!DryFlat970(c, flatR)) continue;
                if (!found) { fallback = c; found = true; }
                if (ClearOfTrees963(c, treeRadius) && ClearOfWorldPieces963(c, 10f)) return c;
            }
        }
        if (found)
        {
            R("UWAGA: suche miejsce bez wolnej przestrzeni od drzew przy " + center.ToString("F0"));
            return fallback;
        }
        R("UWAGA: brak suchego płaskiego miejsca do 600 m od " + center.ToString("F0"));
        // With no dry point anywhere, returns the grounded start position itself.
        return center;
    }

    private static string DryInfo970(Vector3 p)
    {
        // Example: p.y 80 and water level 30 gives "(x, 80, z) (50.0 m nad wodą, Meadows)".
        return p.ToString("F0") + " (" + (p.y - Wl970()).ToString("0.0") + " m nad wodą, " +
               Biome961(p).ToString() + ")";
    }

    /// <summary>
    /// The parameterless overload runs every scene, not only the cauldron one.
    /// </summary>
    private static IEnumerator InWorld970() { return InWorld970(false); }

    private static IEnumerator InWorld970(bool onlyKoc)
    {
        float t0 = Time.realtimeSinceStartup;
        // Waits up to 300 s of real time for the local player and ZNetScene. On timeout it
        // reports, calls Finish and ends.
        while (Player.m_localPlayer == null || ZNetScene.instance == null)
        {
            if (Time.realtimeSinceStartup - t0 > 300f) { R("BRAK postaci po 300 s"); Finish(); yield break; }
            yield return null;
        }
        Player pl = Player.m_localPlayer;
        CamPatch();
        yield return new WaitForSeconds(12f);
        Setup956(pl);
        Diag956();
        SkyClearNoon962();
        R("0.40.970 test w grze: wersja 0.42.218" +
          ", serwer lokalny " + (ZNet.instance != null && ZNet.instance.IsServer()) +
          ", Craft From Containers " + (MagiaCraftFromContainers.Present ? "JEST" : "brak") +
          ", skrzynie włączone " + MagiaKociolek967Chests.On);
        // The inventory is emptied before any scene hands out items.
        ClearInv970(pl);
        try
        {
            // Uses its own Harmony id. The prefix is installed only when Eval is found; if
            // patching fails, Eval runs unpatched and the scenes still proceed.
            s_h970 = new Harmony("magiaruniczna.swiat970");
            MethodInfo meval = AccessTools.Method(typeof(MagiaStudnia963Piece), "Eval");
            if (meval != null)
                s_h970.Patch(meval,
                    prefix: new HarmonyMethod(typeof(MagiaSwiat955), nameof(EvalPre970)));
        }
        catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Patch", e); }
        Vector3 knownDry = new Vector3(433f, 80f, -21f);
        // When the player is more than 40 m from this fixed point in XZ, they are moved there
        // first and given 6 s.
        if (Utils.DistanceXZ(pl.transform.position, knownDry) > 40f)
        {
            Park(pl, knownDry); yield return new WaitForSeconds(6f);
        }
        Vector3 P = FindDry970(pl.transform.position, 14f, 10f);
        R("start na suchym gruncie: " + DryInfo970(P));
        // Forward is flattened onto the XZ plane, falling back to world forward when nearly
        // vertical. right = up × f, so f=(0,0,1) gives right=(1,0,0).
        Vector3 f = pl.transform.forward; f.y = 0f;
        if (f.sqrMagnitude < 1e-4f) f = Vector3.forward;
        f.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, f);
        s_P = P; s_platOn = false; s_f = f; s_right = right;
        s_back = Quaternion.LookRotation(f);
        Park(pl, P + Vector3.up * 1.5f);
        yield return new WaitForSeconds(6f);
        // After the area loads, P is grounded again and rechecked with a tighter 6 m radius. The
        // player moves only if a new search returns a different point.
        P = Ground961(P);
        if (!DryFlat970(P, 6f))
        {
            Vector3 P0 = FindDry970(P, 14f, 10f);
            if (P0 != P)
            {
                P = P0; Park(pl, P + Vector3.up * 1.5f); yield return new WaitForSeconds(5f);
                P = Ground961(P);
            }
        }
        R("start po wczytaniu: " + DryInfo970(P));
        s_P = P;
        // The Leftovers(P) result is only reported.
        int left0 = Leftovers(P);
        R("resztki usunięte: " + left0);
        Park(pl, P);
        // All scene coroutines are created here with the same P, f and right, and each starts only
        // when yielded. onlyKoc runs Kociol970 alone.
        IEnumerator[] scenes = onlyKoc
            ? new IEnumerator[] { Kociol970(pl, P, f, right) }
            : new IEnumerator[] { Studnia970(pl, P, f, right),
                                  Kociol970(pl, P, f, right),
                                  Jotun970(pl, P, f, right) };
        if (!onlyKoc && MagiaZywiolaki970Rules.Enabled)
            scenes = scenes.Concat(new IEnumerator[] { Zyw970(pl, P, f, right) }).ToArray();
        // The sky is reset to clear noon after every scene.
        foreach (IEnumerator ie in scenes) { yield return ie; SkyClearNoon962(); }
        s_camOn = false;
        R("WYNIK 970: OK " + s_ok970 + ", BŁĘDY " + s_bad970);
        Finish();
    }
}
