/*
 * Keeps a player's first inventory row through death and widens the ExtraSlots keep decision.
 * Around Player.CreateTombStone, a first-priority prefix moves qualifying first-row items out of
 * the inventory list into s_held and sets s_busy; the last-priority postfix and then the finalizer
 * put them back through Restore, and the finalizer always clears s_busy. Items that cannot be
 * handled yet stay in s_held and are retried when the local player spawns. A postfix on
 * ExtraSlots.TombStoneInteraction.IsSlotToKeep can turn a "drop" answer into "keep"; that patch is
 * tried in Apply and again on every Player.Awake until the type is found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.528: zostawianie rzeczy po śmierci od Magii.
    ///
    /// (1) Pierwszy rząd ekwipunku (gridPos.y == 0, pasek 1–8; projekt ma 4 rzędy na 8 kafli,
    ///     patrz <see cref="MagiaDeathKeepRules"/>). Po śmierci robi nagrobek wszystko;
    ///     prefiksem wyjmujemy przedmioty z 1. rzędu, a postfiksem oddajemy je na te same
    ///     pola. Jeśli ktoś wcześniej zajął to pole – szukamy innego, gdy nie ma go, trafiają
    ///     gdziekolwiek do ekwipunku, a w ostateczności spadają na ziemię.
    ///
    /// (2) Sloty moda <b>Extra Slots</b> (panel obok ekwipunku: szybkie, amunicja, jedzenie,
    ///     różne). Mod wyjmuje je do nagrobka tym samym <c>Player.CreateTombStone</c> i pyta przy
    ///     tym <c>TombStoneInteraction.IsSlotToKeep</c>. Dokleiłem się postfiksem: gdy mod mówi
    ///     „wyleci", a to slot Extra Slots, włączone są ustawienia moda i przedmiot nie jest na
    ///     czarnej liście Extra Slots, odpowiadamy „zostanie".
    /// </summary>
    internal static class MagiaDeathKeep
    {
        /// <summary>
        /// While a setting is null (Bind not yet run), the properties below treat it as enabled.
        /// </summary>
        internal static ConfigEntry<bool> HotbarCfg, ExtraCfg, ExtraEquipCfg;
        /// <summary>
        /// Set once the IsSlotToKeep postfix is installed or installing it threw, which stops
        /// PatchExtraSlots from retrying.
        /// </summary>
        internal static bool EsPatched;
        /// <summary>
        /// Item counts from the most recent TombPrefix and Restore, written only for reporting.
        /// </summary>
        internal static int LastKept, LastRestored;

        /// <summary>
        /// Harmony instance kept from Apply so PatchExtraSlots can still patch later, from a
        /// Player.Awake postfix.
        /// </summary>
        private static Harmony s_h;
        /// <summary>
        /// Direct access to Inventory.m_inventory, so items are removed and re-added without the
        /// game's own placement or stacking.
        /// </summary>
        private static AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> s_list;
        private static MethodInfo s_changed;
        /// <summary>
        /// Items taken out by TombPrefix and not yet put back; null when nothing is pending.
        /// </summary>
        private static List<Held> s_held;
        /// <summary>
        /// True from a prefix that took items until the finalizer of that CreateTombStone call;
        /// while set, further prefixes take nothing.
        /// </summary>
        private static bool s_busy;

        /// <summary>
        /// Item and IsEquipmentSlot properties of the slot type EsKeepPostfix saw last.
        /// </summary>
        private static PropertyInfo s_pItem, s_pEquip;
        /// <summary>
        /// Blacklist text read once from ExtraSlots; null means not read yet, empty means nothing
        /// usable was found.
        /// </summary>
        private static string s_esBlack;

        internal static bool HotbarOn => HotbarCfg == null || HotbarCfg.Value;
        internal static bool ExtraOn => ExtraCfg == null || ExtraCfg.Value;
        internal static bool ExtraEquipOn => ExtraEquipCfg == null || ExtraEquipCfg.Value;

        /// <summary>
        /// Each setting is flagged IsAdminOnly through ConfigurationManagerAttributes.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            HotbarCfg = cfg.Bind("Smierc - zachowanie przedmiotow (synchronizowane z serwera)", "SmiercZachowajPasek18V1", true, new ConfigDescription(
                "0.40.528: po śmierci przedmioty z paska 1–8 (pierwszy rząd ekwipunku) zostają przy graczu, na tych samych polach. " +
                "Reszta idzie do nagrobka jak w grze. Wyłączone = jak w grze.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ExtraCfg = cfg.Bind("Smierc - zachowanie przedmiotow (synchronizowane z serwera)", "SmiercZachowajExtraSlotsV1", true, new ConfigDescription(
                "0.40.528: po śmierci zostają wszystkie przedmioty z dodatkowych slotów moda Extra Slots (szybkie, amunicja, jedzenie, " +
                "różne). Działa przez mechanizm zatrzymywania z Extra Slots (nie zmienia jego pliku konfiguracji). Bez Extra Slots nic nie robi.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ExtraEquipCfg = cfg.Bind("Smierc - zachowanie przedmiotow (synchronizowane z serwera)", "SmiercZachowajExtraSlotsEkwipunekV1", true, new ConfigDescription(
                "0.40.528: także sloty wyposażenia w panelu Extra Slots (zbroja, płaszcz, pas, plecak itp.). " +
                "Wyłączone = zbroja do nagrobka, reszta Extra Slots zostaje.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static void Apply(Harmony h)
        {
            s_h = h;
            try
            {
                // An exception in any step below skips every later patch, because they share this
                // try.
                s_list = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
                s_changed = AccessTools.Method(typeof(Inventory), "Changed");

                // Prefix at Priority.First so the first row is gone before other prefixes see the
                // inventory, postfix at Priority.Last so items return after other postfixes, and
                // the finalizer also runs when the method throws.
                var tomb = AccessTools.Method(typeof(Player), "CreateTombStone");
                if (tomb != null)
                    h.Patch(tomb,
                        prefix: new HarmonyMethod(typeof(MagiaDeathKeep), nameof(TombPrefix)) { priority = Priority.First },
                        postfix: new HarmonyMethod(typeof(MagiaDeathKeep), nameof(TombPostfix)) { priority = Priority.Last },
                        finalizer: new HarmonyMethod(typeof(MagiaDeathKeep), nameof(TombFinalizer)));

                // Each player Awake retries the ExtraSlots patch, for when that assembly is not
                // yet found at Apply.
                var aw = AccessTools.Method(typeof(Player), "Awake");
                if (aw != null)
                    h.Patch(aw,
                        postfix: new HarmonyMethod(typeof(MagiaDeathKeep), nameof(PlayerAwakePostfix)));

                // 0.40.569: oddanie paska po pojawieniu gracza.
                var os = AccessTools.Method(typeof(Player), "OnSpawned");
                // After spawning, items still pending in s_held get another Restore attempt.
                if (os != null)
                    h.Patch(os, postfix: new HarmonyMethod(typeof(MagiaDeathKeep), nameof(OnSpawnedPost)));

                // 0.40.564: jeśli Extra Slots jeszcze nie wstało, postfiks Player.Awake
                // podepnie go, gdy wreszcie wstanie.
                PatchExtraSlots();

                MagiaRunicznaPlugin.Log?.LogInfo("Śmierć: pasek 1–8 " + (HotbarOn ? "zostaje" : "jak w grze") +
                    ", Extra Slots " + (EsPatched ? (ExtraOn ? "zostają" : "jak w Extra Slots") : "jeszcze nie znalezione") +
                    " (łatka nagrobka " + (tomb != null) + ")");
            }
            catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogWarning("Śmierć: łatki " + ex.Message); }
        }

        // ---------- montaż Extra Slots (0.40.564) ----------

        private static void PlayerAwakePostfix() { if (!EsPatched) PatchExtraSlots(); }

        private static void PatchExtraSlots()
        {
            // Also returns before Apply has stored the Harmony instance.
            if (EsPatched || s_h == null) return;
            // A failure while patching still sets EsPatched, so the same failing patch is not
            // retried on every Awake.
            try
            {
                var t = MagiaQuietType966.Find("ExtraSlots.TombStoneInteraction");
                var m = t != null ? AccessTools.Method(t, "IsSlotToKeep") : null;
                if (m == null) return; // brak modu: nie udajemy „gotowe", ponowię przy kolejnym wejściu
                s_h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaDeathKeep), nameof(EsKeepPostfix)));
                EsPatched = true;
                MagiaRunicznaPlugin.Log?.LogInfo("Śmierć: Extra Slots znalezione – sloty Extra Slots " +
                    (ExtraOn ? "zostają po śmierci" + (ExtraEquipOn ? " (z wyposażeniem)" : " (bez wyposażenia)") : "jak w Extra Slots"));
            }
            catch (Exception ex) { EsPatched = true; MagiaRunicznaPlugin.Log?.LogWarning("Śmierć: łatka Extra Slots " + ex.Message); }
        }

        /// <summary>
        /// slot is the ExtraSlots slot object; __result is that mod's keep decision, which may be
        /// changed here.
        /// </summary>
        private static void EsKeepPostfix(object slot, ref bool __result)
        {
            try
            {
                // Only a "drop" answer is revisited: a keep answer is never reversed, and with the
                // setting off the answer stands.
                if (__result || slot == null || !ExtraOn) return;
                var st = slot.GetType();
                // The property lookup is redone whenever the slot's runtime type differs from the
                // cached properties' declaring type.
                if (s_pItem == null || s_pItem.DeclaringType != st) { s_pItem = AccessTools.Property(st, "Item"); s_pEquip = AccessTools.Property(st, "IsEquipmentSlot"); }
                var item = s_pItem?.GetValue(slot, null);
                bool nonEmpty = item != null;
                // Without an IsEquipmentSlot property the slot counts as non-equipment.
                bool equip = s_pEquip != null && (bool)s_pEquip.GetValue(slot, null);
                bool bl = ItemOnEsBlacklist(item);
                // Our own answer from the equipment setting, whether the slot holds an item and
                // whether it is an equipment slot.
                bool ourWouldKeep = MagiaDeathKeepRules.KeepExtraSlot(true, ExtraEquipOn, nonEmpty, equip);
                // Keep is forced only when ours says keep and the item is not blacklisted; e.g.
                // ours keeps but the item is listed, so __result stays false and the item goes to
                // the tombstone.
                if (MagiaDeathKeepBusyRules.ForceKeep_NEW(false, ourWouldKeep, bl))
                    __result = true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDeathKeep.EsKeepPostfix", ex); }
        }

        private static bool ItemOnEsBlacklist(object itemObj)
        {
            try
            {
                if (itemObj == null) return false;
                if (s_esBlack == null)
                {
                    // Set to empty before the lookup, so a failed lookup is not repeated on later
                    // calls.
                    s_esBlack = "";
                    try
                    {
                        var c = MagiaQuietType966.Find("ExtraSlots.ExtraSlots");
                        // The static field is looked up under both casings of its name.
                        var f = c != null ? (AccessTools.Field(c, "keepItemsBlackList") ?? AccessTools.Field(c, "KeepItemsBlackList")) : null;
                        // The field holds a config entry; its Value property is read by
                        // reflection, and a non-string or missing value becomes empty.
                        if (f != null) { var cfg = f.GetValue(null); s_esBlack = (cfg?.GetType().GetProperty("Value")?.GetValue(cfg, null)) as string ?? ""; }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaDeathKeep.EsBlack", ex); s_esBlack = ""; }
                }
                if (string.IsNullOrEmpty(s_esBlack)) return false;
                // Only ItemDrop.ItemData objects with a shared name can match; anything else is
                // not blacklisted.
                var img = itemObj as ItemDrop.ItemData;
                var name = (img != null && img.m_shared != null) ? img.m_shared.m_name : null;
                if (string.IsNullOrEmpty(name)) return false;
                // Case-insensitive search for the item's m_name inside the whole blacklist text;
                // e.g. list "$item_torch,$item_club" and name "$item_club" gives an index of at
                // least 0, so true.
                return s_esBlack.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDeathKeep.ItemOnEsBlacklist", ex); return false; }
        }

        // Po pojawieniu gracza oddaję pasek, jeśli coś jeszcze czeka na oddanie.
        private static void OnSpawnedPost(Player __instance)
        {
            try
            {
                // MagiaDeathKeepBusyRules.ShouldRetryOnSpawn_NEW returns true, so this gate
                // passes.
                if (!MagiaDeathKeepBusyRules.ShouldRetryOnSpawn_NEW) return; // 0.42.782
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (s_held == null || s_held.Count == 0) return; // nic nie czeka na oddanie
                // Restore only handles what is still in s_held.
                Restore(__instance);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDeathKeep.OnSpawned", ex); }
        }

        // ---------- 1.–8. pole ekwipunku ----------

        private static void TombPrefix(Player __instance)
        {
            try
            {
                // s_busy is still set when another CreateTombStone starts before the previous
                // call's finalizer; this prefix then takes nothing.
                if (MagiaDeathKeepBusyRules.BlockNewDeath_NEW(s_busy)) return;
                if (__instance == null || __instance != Player.m_localPlayer) return;
                if (!HotbarOn || s_list == null) return;
                var inv = __instance.GetInventory();
                var items = inv != null ? s_list(inv) : null;
                if (items == null) return;
                var held = new List<Held>();
                foreach (var it in items)
                {
                    if (it == null) continue;
                    // KeepHotbar judges each item from its grid column, row and quest flag.
                    if (MagiaDeathKeepRules.KeepHotbar(true, it.m_gridPos.x, it.m_gridPos.y, it.m_shared != null && it.m_shared.m_questItem))
                        held.Add(new Held { Item = it, X = it.m_gridPos.x, Y = it.m_gridPos.y });
                }
                if (held.Count == 0) return;
                // Removal happens after the scan, because changing the list inside its foreach
                // would throw.
                foreach (var hh in held) items.Remove(hh.Item);
                // New items are combined with any still pending from an earlier death, so those
                // are not lost.
                s_held = MagiaFix818B.MergeHeld_NEW(s_held, held); // 0.42.792: merge przy pending w ponownym prefiksie
                s_busy = true; // 0.42.787: blokuj nowy prefiks do Restore
                LastKept = held.Count;
                // Changed is raised because the list was edited directly.
                Changed(inv);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDeathKeep.TombPrefix", ex); }
        }

        /// <summary>
        /// The finalizer calls Restore again after this; it returns at once if s_held was cleared,
        /// otherwise it retries the pending items.
        /// </summary>
        private static void TombPostfix(Player __instance) => Restore(__instance);

        /// <summary>
        /// 0.42.789: bez finalizera s_busy zostawałby true po wyjątku w nagrobku i blokował kolejny CreateTombStone.
        /// </summary>
        private static Exception TombFinalizer(Player __instance, Exception __exception)
        {
            // finally clears s_busy even if Restore throws; returning __exception passes the
            // original exception on unchanged.
            try { Restore(__instance); }
            finally { s_busy = false; }
            return __exception;
        }

        private static void Restore(Player p)
        {
            // Works on a local reference, because s_held is replaced at the end.
            var held = s_held;
            if (held == null) return; // nic nie czeka na oddanie
            try
            {
                var inv = p != null ? p.GetInventory() : null;
                // With no inventory or list, s_held is left untouched so OnSpawnedPost can retry.
                var items = inv != null ? s_list(inv) : null;
                // 0.40.608 + 0.42.789: nagrobek przy wyczyszczonym ekwipunku – reszta bez listy.
                if (items == null) { MagiaRunicznaPlugin.Log?.LogWarning("Śmierć: brak ekwipunku do oddania paska (" + held.Count + " przedm.) – czekam"); return; }
                int n = 0;
                var pendingNext = new List<Held>();
                foreach (var hh in held)
                {
                    var it = hh.Item;
                    // An item already in the list (e.g. put back by the postfix before the
                    // finalizer) is judged by ShouldRestore and skipped.
                    bool inList = items.Contains(it);
                    if (!MagiaDeathKeepRules.ShouldRestore(inList, false, false)) continue;
                    // RestoreCell starts from the saved cell and may pick another free one within
                    // the grid size; a negative X means no cell was found.
                    var cell = MagiaDeathKeepRules.RestoreCell(
                        new MagiaDeathKeepRules.Cell(hh.X, hh.Y), inv.GetWidth(), inv.GetHeight(),
                        (x, y) => inv.GetItemAt(x, y) != null);
                    // Fallback order: chosen cell, then Inventory.AddItem anywhere, then a drop
                    // one metre above the player.
                    bool placed = false;
                    bool spawned = false;
                    if (cell.X >= 0)
                    {
                        // Writing the grid position before adding puts the item on the chosen cell
                        // directly.
                        it.m_gridPos = new Vector2i(cell.X, cell.Y);
                        items.Add(it);
                        placed = true;
                        n++;
                    }
                    else if (inv.AddItem(it)) { placed = true; n++; }
                    else
                    {
                        try
                        {
                            var dpos = p.transform.position + Vector3.up;
                            // DropCount_NEW gives the amount from the stack; the drop counts only
                            // when an object comes back.
                            spawned = ItemDrop.DropItem(it, MagiaFix818B.DropCount_NEW(it.m_stack), dpos, Quaternion.identity) != null;
                        }
                        catch (Exception ex) { MagiaLog.Site("MagiaDeathKeep.Drop", ex); }
                    }
                    // Fate from already-present, placed and dropped; KeepPending items go to the
                    // next round.
                    MagiaDeathKeepRules.RestoreFate fate = MagiaDeathKeepRules.DecideRestore(inList, placed, spawned);
                    if (fate == MagiaDeathKeepRules.RestoreFate.KeepPending) pendingNext.Add(hh);
                    else if (fate == MagiaDeathKeepRules.RestoreFate.Dropped) MagiaRunicznaPlugin.Log?.LogWarning("Śmierć: brak miejsca – zrzucono " + (it.m_shared != null ? it.m_shared.m_name : "?"));
                }
                LastRestored = n;
                Changed(inv);
                // ClearHeldAfter decides from the pending count whether s_held becomes null or
                // keeps only the leftovers.
                if (MagiaDeathKeepRules.ClearHeldAfter(pendingNext.Count)) s_held = null;
                else s_held = pendingNext;
                MagiaRunicznaPlugin.Log?.LogInfo("Śmierć: pasek 1–8 – zostało " + n + "/" + held.Count + " przedmiotów, pending=" + pendingNext.Count);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDeathKeep.Restore", ex); }
            // bez finally: przerwany Restore zostawia s_held bez zmian (TombFinalizer czyści busy)
        }

        private static void Changed(Inventory inv)
        {
            try
            {
                if (s_changed == null || inv == null) return;
                // Arguments follow Changed's declared parameters, so the call fits its signature:
                // defaults where given, false for other bools, null otherwise.
                var ps = s_changed.GetParameters();
                object[] a = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    a[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType == typeof(bool) ? (object)false : null);
                s_changed.Invoke(inv, a);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDeathKeep.Changed", ex); }
        }

        /// <summary>
        /// An item together with the grid cell it held at death.
        /// </summary>
        private sealed class Held { internal ItemDrop.ItemData Item; internal int X, Y; }
    }

    /// <summary>0.42.787: busy - szczelina dwóch zgonów bez Restore (drugi H nigdy nie odkładany).</summary>
    internal static class MagiaDeathKeepBusyRules
    {
        /// <summary>
        /// _OLD blocks whenever held items exist; _NEW blocks only while the busy flag is set.
        /// </summary>
        internal static bool BlockNewDeath_OLD(bool heldNonNull) => heldNonNull;
        internal static bool BlockNewDeath_NEW(bool busy) => busy;

        /// <summary>
        /// _NEW adds one condition: an explicit deny from ExtraSlots keeps it from forcing keep.
        /// </summary>
        internal static bool ForceKeep_OLD(bool esSaidKeep, bool ourWouldKeep) => !esSaidKeep && ourWouldKeep;
        /// <summary>0.42.788 (B): nie udzielaj cichego keep wbrew jawnej odpowiedzi Extra Slots (blacklista/konfiguracja).</summary>
        internal static bool ForceKeep_NEW(bool esSaidKeep, bool ourWouldKeep, bool esExplicitDeny)
            => !esSaidKeep && ourWouldKeep && !esExplicitDeny;

        internal static bool ShouldRetryOnSpawn_OLD => false;
        internal static bool ShouldRetryOnSpawn_NEW => true;

        /// <summary>
        /// Checks each rule pair at fixed inputs and returns false with a short tag at the first
        /// mismatch; e.g. BlockNewDeath_NEW(false) must be false while BlockNewDeath_OLD(true) is
        /// true.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            if (!BlockNewDeath_OLD(true) || BlockNewDeath_NEW(false)) { detail = "busy"; return false; }
            if (!ForceKeep_OLD(false, true) || ForceKeep_NEW(false, true, true)) { detail = "es deny"; return false; }
            if (!ForceKeep_NEW(false, true, false)) { detail = "es force"; return false; }
            if (ShouldRetryOnSpawn_OLD || !ShouldRetryOnSpawn_NEW) { detail = "spawn"; return false; }
            detail = "ok782 FAIL-old held-blocks+forceES PASS-new busy+spawn+respectDeny";
            return true;
        }
    }
}
