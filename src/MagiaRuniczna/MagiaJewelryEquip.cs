/*
 * Lets the local player wear up to two rune amulets (items for which MagiaAmulet.IsAmulet is true)
 * even though a humanoid has one trinket field. It does this by patching the equip, unequip,
 * equipped-check and load methods through Harmony. EquipPre records the other worn amulets and may
 * take the current trinket-field amulet out. EquipPost marks them equipped again, and EnforceMax
 * then trims the set to two; the static fields s_before, s_stashTrinket and s_equipDepth carry
 * this state from the prefix to the postfix of one call. Items carry an instance id
 * ("mr_jewel_id") and an equip-order tick ("mr_jewel_eq") in m_customData, which drive the removal
 * of cloned amulets after a load or after the ExtraSlots deferred restore, with each clone's
 * charge merged into a survivor first. RestoreWorn reapplies the two newest worn amulets, and
 * TickDedupe, when called each frame from outside, runs dedup on a schedule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // === Ozdoby: dwa sloty ===
    internal static class MagiaJewelryEquip
    {
        /// <summary>
        /// Amulet that EquipPre removed from the trinket field before the native equip; EquipPost
        /// marks it equipped again or RestoreEquipLocals puts it back, and it is cleared
        /// afterwards.
        /// </summary>
        private static ItemDrop.ItemData s_stashTrinket;
        /// <summary>
        /// Reflected Humanoid.m_trinketItem; when the lookup fails it stays null, TrinketOf then
        /// returns null, and every trinket-field write is skipped.
        /// </summary>
        private static FieldInfo s_trinket;
        /// <summary>
        /// Other amulets that were already worn when an equip began; they are marked equipped again
        /// once the equip succeeds.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> s_before = new List<ItemDrop.ItemData>(4);
        /// <summary>
        /// Nesting depth of patched EquipItem calls; IsEquipedPost leaves results alone while it is
        /// above zero, and leftover state is restored only when it drops back to zero.
        /// </summary>
        private static int s_equipDepth;
        /// <summary>
        /// Harmony instance kept by Apply so RetryEsDeferred966 can patch later, once the
        /// ExtraSlots type becomes findable.
        /// </summary>
        private static HarmonyLib.Harmony s_h966;
        private static bool s_esDeferredDone966;
        /// <summary>
        /// Counts patch attempts; because the guard tests for more than 120 before incrementing, at
        /// most 121 attempts are made.
        /// </summary>
        private static int s_esTries966;
        /// <summary>
        /// References to amulets that were in the inventory just before the deferred restore, used
        /// to tell pre-existing items from ones the restore added.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> s_esBefore = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Unscaled time at which TickDedupe may next run.
        /// </summary>
        private static float s_dedupeAt;
        /// <summary>
        /// End of the warm window after a local load; within it, dedup runs often and untagged
        /// amulets are not stamped.
        /// </summary>
        private static float s_dedupeUntil;
        private const string EsSlotKey = "ExtraSlotsEquippedSlot";
        private const string EsByKey = "ExtraSlotsEquippedBy";

        /// <summary>
        /// Returns without setting the done flag while the DeferredInventory type or its
        /// TryRestoreAvailable method is missing, so later calls can try again. Once the patch is
        /// applied, or throws, no further attempts are made.
        /// </summary>
        internal static void RetryEsDeferred966()
        {
            if (s_esDeferredDone966 || s_h966 == null || s_esTries966 > 120)
                return;
            s_esTries966++;
            try
            {
                Type defT = MagiaQuietType966.Find("ExtraSlots.DeferredInventory");
                MethodInfo defM = defT != null ? AccessTools.Method(defT, "TryRestoreAvailable") : null;
                if (defM == null)
                    return;
                s_h966.Patch(defM, new HarmonyMethod(typeof(MagiaJewelryEquip), "EsDeferredRestorePre"),
                    new HarmonyMethod(typeof(MagiaJewelryEquip), "EsDeferredRestorePost"));
                s_esDeferredDone966 = true;
                MagiaRunicznaPlugin.Log?.LogInfo("Ozdoby: łatka odzysku Extra Slots podpięta (próba " + s_esTries966 + ")");
            }
            catch (Exception esDeferredEx)
            {
                // A failed patch is also marked done so the same error is not logged on every
                // retry.
                s_esDeferredDone966 = true;
                MagiaLog.Site("MagiaJewelryEquip.ApplyEsDeferred", esDeferredEx);
            }
        }

        /// <summary>
        /// Each patch is applied only if its target method is found, so one missing method does not
        /// block the others. The Harmony instance is stored last and the first ExtraSlots attempt
        /// is made immediately.
        /// </summary>
        internal static void Apply(HarmonyLib.Harmony h)
        {
            try
            {
                s_trinket = AccessTools.Field(typeof(Humanoid), "m_trinketItem");
                // Picks the (item, bool) overload explicitly; the prefix and postfix bind to its
                // item parameter by name.
                var eq = AccessTools.Method(typeof(Humanoid), "EquipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) });
                if (eq != null)
                    h.Patch(eq,
                        prefix: new HarmonyMethod(typeof(MagiaJewelryEquip), nameof(EquipPre)),
                        postfix: new HarmonyMethod(typeof(MagiaJewelryEquip), nameof(EquipPost)));
                var un = AccessTools.Method(typeof(Humanoid), "UnequipItem", new Type[] { typeof(ItemDrop.ItemData), typeof(bool) });
                if (un != null)
                    h.Patch(un,
                        prefix: new HarmonyMethod(typeof(MagiaJewelryEquip), nameof(UnequipPre)));
                var load = AccessTools.Method(typeof(Player), "Load");
                if (load != null)
                    h.Patch(load,
                        postfix: new HarmonyMethod(typeof(MagiaJewelryEquip), nameof(PlayerLoadPost)));
                var isEq = AccessTools.Method(typeof(Humanoid), "IsItemEquiped", new Type[] { typeof(ItemDrop.ItemData) });
                if (isEq != null)
                    h.Patch(isEq,
                        postfix: new HarmonyMethod(typeof(MagiaJewelryEquip), nameof(IsEquipedPost)));
                s_h966 = h;
                RetryEsDeferred966();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.Apply", ex); }
        }

        /// <summary>
        /// Snapshots the amulet references in the local player's inventory before the restore runs.
        /// The set is cleared first so an earlier snapshot is never compared against this restore.
        /// </summary>
        private static void EsDeferredRestorePre()
        {
            try
            {
                s_esBefore.Clear();
                Player p = Player.m_localPlayer;
                Inventory inv = p != null ? p.GetInventory() : null;
                if (inv == null)
                    return;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it != null && MagiaAmulet.IsAmulet(it))
                        s_esBefore.Add(it);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.EsDeferredRestorePre", ex); }
        }

        /// <summary>
        /// Drops the snapshot when the restore returns false or there is no player or inventory.
        /// Otherwise PickNewClones chooses candidate amulets from the post-restore list that look
        /// like copies of snapshot items. Each candidate must also pass IsClone on three kinds of
        /// evidence before its charge is merged into a matching survivor and it is removed. The
        /// snapshot is cleared on every path, including the exception path.
        /// </summary>
        private static void EsDeferredRestorePost(bool __result)
        {
            try
            {
                if (!__result)
                {
                    s_esBefore.Clear();
                    return;
                }
                Player p = Player.m_localPlayer;
                if (p == null)
                {
                    s_esBefore.Clear();
                    return;
                }
                Inventory inv = p.GetInventory();
                if (inv == null)
                {
                    s_esBefore.Clear();
                    return;
                }
                List<ItemDrop.ItemData> after = inv.GetAllItems();
                List<ItemDrop.ItemData> newClones = MagiaJewelryEsCloneRules.PickNewClones(
                    s_esBefore,
                    after,
                    MagiaAmulet.IsAmulet,
                    (a, b) => ReferenceEquals(a, b),
                    InstanceIdOf,
                    FullJewelMatch);
                int removed = 0;
                foreach (ItemDrop.ItemData it in newClones)
                {
                    if (it == null)
                        continue;
                    try
                    {
                        // The three flags are: a sure clone (same id and full match), the same
                        // instance id, and the same stable fingerprint as another pre-restore
                        // amulet. IsClone decides how they combine.
                        if (!MagiaJewelryCloneRules4226.IsClone(
                                IsSureClone(it, s_esBefore),
                                SameIdBefore(it, s_esBefore),
                                StableBefore(it, s_esBefore)))
                        {
                            MagiaRunicznaPlugin.Log?.LogWarning(
                                "Jewelry4226: nowa ozdoba po przywróceniu nie wygląda na klon – zostaje w plecaku");
                            continue;
                        }
                        // Charge is merged before removal so it is not lost with the clone. The
                        // equipped flag is cleared so the removed object is not counted as worn.
                        MergeChargeIntoSurvivor(after, it);
                        it.m_equipped = false;
                        inv.RemoveItem(it);
                        MagiaRunicznaPlugin.Log?.LogWarning("Jewelry4226: usunięto klon ExtraSlots po przywróceniu");
                        removed++;
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.EsCloneDrop", ex); }
                }
                if (removed > 0)
                    MagiaRunicznaPlugin.Log?.LogWarning("Jewelry806: ES restore clones handled n=" + removed);
                s_esBefore.Clear();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.EsDeferredRestorePost", ex); s_esBefore.Clear(); }
        }

        /// <summary>
        /// True when another snapshot item shares this item's instance id. An untagged item (empty
        /// id) never matches, and the item itself is skipped by reference.
        /// </summary>
        private static bool SameIdBefore(ItemDrop.ItemData it, HashSet<ItemDrop.ItemData> before)
        {
            string id = InstanceIdOf(it);
            if (string.IsNullOrEmpty(id) || before == null)
                return false;
            foreach (ItemDrop.ItemData prev in before)
            {
                if (prev != null && !ReferenceEquals(prev, it) &&
                    string.Equals(InstanceIdOf(prev), id, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when another snapshot item has the same stable fingerprint. That fingerprint
        /// ignores the equip tick, eitr and ExtraSlots placement keys.
        /// </summary>
        private static bool StableBefore(ItemDrop.ItemData it, HashSet<ItemDrop.ItemData> before)
        {
            if (before == null)
                return false;
            foreach (ItemDrop.ItemData prev in before)
            {
                if (prev != null && !ReferenceEquals(prev, it) && StableJewelMatch(prev, it))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Needs both an equal instance id and FullJewelMatch against some other snapshot item.
        /// Unlike SameIdBefore, an empty id is not excluded, so two untagged items that match in
        /// full also count.
        /// </summary>
        private static bool IsSureClone(ItemDrop.ItemData it, HashSet<ItemDrop.ItemData> before)
        {
            if (it == null || before == null)
                return false;
            string id = InstanceIdOf(it);
            foreach (ItemDrop.ItemData prev in before)
            {
                if (prev == null || ReferenceEquals(prev, it))
                    continue;
                if (string.Equals(InstanceIdOf(prev), id, StringComparison.Ordinal) && FullJewelMatch(prev, it))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the field was not found or the read throws, so callers treat the
        /// trinket field as empty.
        /// </summary>
        private static ItemDrop.ItemData TrinketOf(Humanoid h)
        {
            try { return s_trinket != null ? s_trinket.GetValue(h) as ItemDrop.ItemData : null; }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.TrinketOf", ex); return null; }
        }

        /// <summary>
        /// Puts the stashed amulet back only if the trinket field is still empty, so anything the
        /// equip placed there is not overwritten. The finally block always clears both the stash
        /// and s_before so the next equip starts clean.
        /// </summary>
        private static void RestoreEquipLocals(Humanoid h)
        {
            try
            {
                if (s_stashTrinket != null && s_trinket != null && h != null && TrinketOf(h) == null)
                {
                    s_trinket.SetValue(h, s_stashTrinket);
                    s_stashTrinket.m_equipped = true;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.RestoreLocals", ex); }
            finally
            {
                s_stashTrinket = null;
                s_before.Clear();
            }
        }

        /// <summary>
        /// The depth is raised before the try so that EquipPost's decrement pairs with it even when
        /// this prefix returns early. Example: amulet A sits in the trinket field and B is
        /// equipped. A is the only other worn amulet (worn=1), so A is stashed and the field
        /// nulled, the native equip places B, and EquipPost marks A equipped again, leaving two
        /// worn.
        /// </summary>
        private static void EquipPre(Humanoid __instance, ItemDrop.ItemData item)
        {
            s_equipDepth++;
            try
            {
                // Each equip starts with an empty record and no stash.
                s_before.Clear();
                s_stashTrinket = null;
                if (item == null || !MagiaAmulet.IsAmulet(item))
                    return;
                Player p = __instance as Player;
                if (p == null)
                    return;
                Inventory inv = p.GetInventory();
                if (inv == null)
                    return;
                int worn = 0;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it != null && it.m_equipped && MagiaAmulet.IsAmulet(it) && !ReferenceEquals(it, item))
                    {
                        s_before.Add(it);
                        worn++;
                    }
                }
                // With two others already worn nothing is stashed; the native equip proceeds and
                // EnforceMax trims the excess afterwards.
                if (worn < 2)
                {
                    ItemDrop.ItemData tr = TrinketOf(__instance);
                    if (tr != null && MagiaAmulet.IsAmulet(tr) && !ReferenceEquals(tr, item) && s_trinket != null)
                    {
                        s_stashTrinket = tr;
                        s_trinket.SetValue(__instance, null);
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.EquipPre", ex); RestoreEquipLocals(__instance); }
        }

        /// <summary>
        /// Handles three outcomes. A successful vanilla trinket equip takes off all of the local
        /// player's rune jewelry; the stash then stays out because the field is no longer empty. A
        /// failed or non-amulet equip puts the stash back. A successful amulet equip by the local
        /// player marks the previous amulets equipped again and enforces the limit of two.
        /// </summary>
        private static void EquipPost(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                if (__result && item != null && IsVanillaTrinket(item))
                {
                    Player pDeact = __instance as Player;
                    if (pDeact != null && pDeact == Player.m_localPlayer)
                        UnequipRuneJewelry(pDeact);
                    RestoreEquipLocals(__instance);
                    return;
                }
                if (!__result || item == null || !MagiaAmulet.IsAmulet(item))
                {
                    RestoreEquipLocals(__instance);
                    return;
                }
                Player p = __instance as Player;
                // For a player other than the local one, the recorded state is dropped without
                // restoring the trinket field.
                if (p == null || p != Player.m_localPlayer)
                {
                    s_stashTrinket = null;
                    s_before.Clear();
                    return;
                }
                // Gives the new amulet the newest tick (and an id if it lacks one), so
                // RestoreWorn's newest-first sort keeps it.
                StampOrd(item);
                if (s_stashTrinket != null && !ReferenceEquals(s_stashTrinket, item))
                    s_stashTrinket.m_equipped = true;
                foreach (ItemDrop.ItemData it in s_before)
                {
                    if (it != null && !ReferenceEquals(it, item) && !it.m_equipped)
                        it.m_equipped = true;
                }
                s_stashTrinket = null;
                s_before.Clear();
                // The just-equipped item is passed as the one to keep.
                EnforceMax(p, item);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.EquipPost", ex); RestoreEquipLocals(__instance); }
            finally
            {
                // The greater-than-zero guard keeps the depth from going negative if a postfix
                // runs without a matching prefix.
                if (s_equipDepth > 0)
                    s_equipDepth--;
                // Only the outermost call restores leftovers, so a nested equip does not undo
                // state that an enclosing call still needs.
                if (s_equipDepth == 0 && (s_stashTrinket != null || s_before.Count > 0))
                    RestoreEquipLocals(__instance);
            }
        }

        /// <summary>
        /// Only turns false into true: an amulet flagged m_equipped counts as equipped even when it
        /// is not in the trinket field, as happens with the second amulet.
        /// </summary>
        private static void IsEquipedPost(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (__result || item == null)
                    return;
                // W trakcie EquipItem nie zmieniamy wyniku
                if (s_equipDepth > 0)
                    return;
                if (item.m_equipped && MagiaAmulet.IsAmulet(item))
                    __result = true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.IsEquipedPost", ex); }
        }
        /// <summary>
        /// Returning false skips the native UnequipItem. A worn amulet that is not in the trinket
        /// field is taken off just by clearing its flag. Non-amulets, items not marked equipped,
        /// the amulet in the trinket field, and any error all let the native method run.
        /// </summary>
        private static bool UnequipPre(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                if (item == null || !MagiaAmulet.IsAmulet(item) || !item.m_equipped)
                    return true;
                if (TrinketOf(__instance) == item)
                    return true; // ozdoba siedzi w natywnym trinket = prawdziwe odłożenie
                item.m_equipped = false; // cichy unequip ozdób runicznych
                return false;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.UnequipPre", ex); return true; }
        }
        /// <summary>
        /// Example: a load at t=100 lets dedup run from 100.15 and keeps the warm window open until
        /// 112. RestoreWorn runs immediately; during the window it does not stamp ids.
        /// </summary>
        private static void PlayerLoadPost(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                    return;
                float t = Time.unscaledTime;
                s_dedupeAt = t + 0.15f;
                s_dedupeUntil = t + 12f;
                RestoreWorn(__instance);
                MagiaLog.Once("jewelry.load752", "Jewelry: RestoreWorn po Player.Load (EquipInventoryItems już zbiegł)", LogLevel.Warning);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.PlayerLoadPost", ex); }
        }

        /// <summary>
        /// Runs DedupeInventory every 0.35 s inside the warm window and every 5 s after it, on
        /// unscaled time. Example: load at t=100 gives runs at about 100.15, 100.5 and so on up to
        /// 112, then every 5 s.
        /// </summary>
        internal static void TickDedupe(Player p)
        {
            if (p == null || p != Player.m_localPlayer)
                return;
            float now = Time.unscaledTime;
            if (now < s_dedupeAt)
                return;
            s_dedupeAt = now + ((now <= s_dedupeUntil) ? 0.35f : 5f);
            DedupeInventory(p);
        }

        /// <summary>
        /// Returns the number of clones removed. Outside the warm window, untagged worn amulets are
        /// stamped first; this also gives them the newest tick. DedupeClones chooses the doomed
        /// items, each is merged and removed, and RestoreWorn then reapplies the worn set.
        /// </summary>
        internal static int DedupeInventory(Player p)
        {
            if (p == null)
                return 0;
            try
            {
                Inventory inv = p.GetInventory();
                if (inv == null)
                    return 0;
                List<ItemDrop.ItemData> all = inv.GetAllItems();
                // Warm means within the window opened by the latest local load; before any load
                // the window end is zero, so this is false.
                bool warm = Time.unscaledTime <= s_dedupeUntil && s_dedupeUntil > 0f;
                if (!warm)
                {
                    foreach (ItemDrop.ItemData it in all)
                    {
                        if (it != null && MagiaAmulet.IsAmulet(it) && string.IsNullOrEmpty(InstanceIdOf(it)) && it.m_equipped)
                            StampOrd(it);
                    }
                }
                List<ItemDrop.ItemData> doomed = MagiaJewelryRules.DedupeClones(
                    all,
                    MagiaAmulet.IsAmulet,
                    InstanceIdOf,
                    it => it != null && it.m_equipped,
                    (a, b) => ReferenceEquals(a, b),
                    StableJewelMatch);
                int removed = 0;
                foreach (ItemDrop.ItemData d in doomed)
                {
                    if (d == null)
                        continue;
                    try
                    {
                        MergeChargeIntoSurvivor(all, d);
                        d.m_equipped = false;
                        inv.RemoveItem(d);
                        removed++;
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.DedupeRemove", ex); }
                }
                if (removed > 0)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Jewelry806: usunieto klony po wspolnym mr_jewel_id n=" + removed);
                    RestoreWorn(p);
                }
                else if (!warm)
                {
                    // Stamps worn amulets that are still untagged after the dedup pass.
                    foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    {
                        if (it != null && MagiaAmulet.IsAmulet(it) && it.m_equipped && string.IsNullOrEmpty(InstanceIdOf(it)))
                            StampOrd(it);
                    }
                }
                return removed;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.DedupeInventory", ex); return 0; }
        }

        /// <summary>
        /// True when either ExtraSlots equip key holds a non-empty value.
        /// </summary>
        internal static bool HasExtraSlotsMeta(ItemDrop.ItemData it)
        {
            if (it == null || it.m_customData == null)
                return false;
            string v;
            return (it.m_customData.TryGetValue(EsSlotKey, out v) && !string.IsNullOrEmpty(v))
                || (it.m_customData.TryGetValue(EsByKey, out v) && !string.IsNullOrEmpty(v));
        }

        /// <summary>
        /// Builds "prefab|quality|crafterID|crafterName|k=v|…" with the custom keys sorted
        /// ordinally, so dictionary order cannot change the result. Volatile keys are skipped,
        /// durability is not included, and "mr_jewel_id" is kept, so only copies that share an id
        /// match. Returns an empty string on null input or an error.
        /// </summary>
        internal static string StableFingerprint(ItemDrop.ItemData it)
        {
            if (it == null)
                return "";
            try
            {
                StringBuilder b = new StringBuilder(128);
                // Falls back to the shared name when the item has no drop prefab.
                string pre = it.m_dropPrefab != null ? Utils.GetPrefabName(it.m_dropPrefab) : (it.m_shared != null ? it.m_shared.m_name : "");
                b.Append(pre ?? "").Append('|').Append(it.m_quality).Append('|').Append(it.m_crafterID).Append('|').Append(it.m_crafterName ?? "");
                if (it.m_customData != null)
                {
                    List<string> keys = new List<string>(it.m_customData.Keys);
                    keys.Sort(StringComparer.Ordinal);
                    foreach (string k in keys)
                    {
                        if (IsVolatileJewelKey(k))
                            continue;
                        b.Append('|').Append(k).Append('=').Append(it.m_customData[k] ?? "");
                    }
                }
                return b.ToString();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.StableFingerprint", ex); return ""; }
        }

        /// <summary>
        /// Keys left out of the fingerprint: the equip tick, the eitr value, and the ExtraSlots
        /// placement keys. An empty or null key is also skipped.
        /// </summary>
        internal static bool IsVolatileJewelKey(string k)
        {
            if (string.IsNullOrEmpty(k))
                return true;
            if (k == "mr_jewel_eq")
                return true;
            if (k == "mr_amulet_eitr")
                return true;
            if (k == EsSlotKey || k == EsByKey || k == "ExtraSlotsEquippedWeaponShield")
                return true;
            return false;
        }

        /// <summary>
        /// An empty fingerprint never matches, so two items whose fingerprints both failed are not
        /// treated as equal.
        /// </summary>
        internal static bool StableJewelMatch(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a == null || b == null)
                return false;
            try
            {
                string fa = StableFingerprint(a);
                string fb = StableFingerprint(b);
                return !string.IsNullOrEmpty(fa) && string.Equals(fa, fb, StringComparison.Ordinal);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.StableJewelMatch", ex); return false; }
        }

        /// <summary>
        /// The survivor is chosen from the other amulets with the same fingerprint. The first one
        /// found is replaced by a later one that has ExtraSlots metadata when the current one has
        /// none, and failing that by an equipped one when the current one is not equipped. Example:
        /// X (plain), Y (equipped), Z (metadata) in order gives X, then Y, then Z. The combined
        /// charge is written only when it differs from the survivor's by more than 0.01.
        /// </summary>
        private static void MergeChargeIntoSurvivor(IList<ItemDrop.ItemData> all, ItemDrop.ItemData doomed)
        {
            if (all == null || doomed == null)
                return;
            try
            {
                string fpDead = StableFingerprint(doomed);
                if (string.IsNullOrEmpty(fpDead))
                    return;
                float deadCharge = MagiaAmulet.ChargeOf(doomed);
                ItemDrop.ItemData survivor = null;
                foreach (ItemDrop.ItemData o in all)
                {
                    if (o == null || ReferenceEquals(o, doomed) || !MagiaAmulet.IsAmulet(o))
                        continue;
                    if (!string.Equals(StableFingerprint(o), fpDead, StringComparison.Ordinal))
                        continue;
                    if (survivor == null)
                        survivor = o;
                    else if (HasExtraSlotsMeta(o) && !HasExtraSlotsMeta(survivor))
                        survivor = o;
                    else if (o.m_equipped && !survivor.m_equipped)
                        survivor = o;
                }
                if (survivor == null)
                    return;
                float surCharge = MagiaAmulet.ChargeOf(survivor);
                float mergedCharge = MagiaJewelryCloneMerge818.MergedCharge(surCharge, deadCharge);
                MagiaRunicznaPlugin.Log?.LogInfo("Jewelry: dedup ładunek przed=" + surCharge.ToString("0.##")
                    + " klon=" + deadCharge.ToString("0.##") + " po=" + mergedCharge.ToString("0.##")
                    + " id=" + (InstanceIdOf(survivor) ?? "-"));
                if (Math.Abs(mergedCharge - surCharge) > 0.01f)
                    MagiaAmulet.SetCharge(survivor, mergedCharge);
                // Preserve instance id on survivor if doomed had one the survivor lost
                string doomId = InstanceIdOf(doomed);
                string surId = InstanceIdOf(survivor);
                if (!string.IsNullOrEmpty(doomId) && string.IsNullOrEmpty(surId))
                {
                    if (survivor.m_customData == null)
                        survivor.m_customData = new Dictionary<string, string>();
                    survivor.m_customData["mr_jewel_id"] = doomId;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.MergeCharge", ex); }
        }

        /// <summary>
        /// ExcessOrDropFreshClone decides which worn amulets to take off, given the one to keep.
        /// Each is flagged off and passed to the native unequip. If any were removed, the player
        /// gets a centre message and a one-time log counts the distinct ids among the amulets still
        /// worn.
        /// </summary>
        internal static void EnforceMax(Player p, ItemDrop.ItemData keep)
        {
            if (p == null)
                return;
            Inventory inv = p.GetInventory();
            if (inv == null)
                return;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            var excess = MagiaJewelryCloneRules.ExcessOrDropFreshClone(
                all,
                keep,
                MagiaAmulet.IsAmulet,
                it => it != null && it.m_equipped,
                OrdOf,
                (a, b) => ReferenceEquals(a, b),
                InstanceIdOf,
                StableJewelMatch);
            foreach (var ex in excess)
            {
                // Clearing the flag first makes UnequipPre let the native unequip run instead of
                // only clearing the flag.
                ex.m_equipped = false;
                try
                {
                    p.UnequipItem(ex, true);
                }
                catch (Exception uex)
                {
                    ex.m_equipped = false;
                    MagiaLog.Site("MagiaJewelryEquip.Unequip", uex);
                }
            }

            if (excess.Count > 0)
            {
                try
                {
                    p.Message(MessageHud.MessageType.Center, "Możesz nosić najwyżej 2 ozdoby runiczne.", 0, null, false);
                }
                catch (Exception mex) { MagiaLog.Site("MagiaJewelryEquip.FullMsg", mex); }
                int distinct = 0;
                try
                {
                    HashSet<string> ids = new HashSet<string>();
                    foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    {
                        if (it == null || !it.m_equipped || !MagiaAmulet.IsAmulet(it))
                            continue;
                        string id = InstanceIdOf(it) ?? "";
                        // Every empty id counts separately. Example: ids "a", "a", "", "" give 1 +
                        // 1 + 1 = 3.
                        if (ids.Add(id) || id.Length == 0)
                            distinct++;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.EnforceIds", ex); }
                MagiaLog.Once("jewelry.enforce", "Jewelry: zdjęto ponad limit (max " + 2 + "), osobnych id=" + distinct, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Overwrites the equip tick with the current UTC ticks on every call. A new GUID in "N"
        /// form (32 hex digits) is written only when the id is missing or empty, so an existing id
        /// persists.
        /// </summary>
        internal static void StampOrd(ItemDrop.ItemData it)
        {
            if (it == null)
                return;
            if (it.m_customData == null)
                it.m_customData = new Dictionary<string, string>();
            it.m_customData["mr_jewel_eq"] = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            if (!it.m_customData.ContainsKey("mr_jewel_id") || string.IsNullOrEmpty(it.m_customData["mr_jewel_id"]))
                it.m_customData["mr_jewel_id"] = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Returns an empty string, never null, when the item has no id.
        /// </summary>
        internal static string InstanceIdOf(ItemDrop.ItemData it)
        {
            string v;
            if (it != null && it.m_customData != null && it.m_customData.TryGetValue("mr_jewel_id", out v) && !string.IsNullOrEmpty(v))
                return v;
            return "";
        }

        /// <summary>
        /// Stricter than the fingerprint. It compares prefab, quality, shared name (only when both
        /// items have shared data), durability within 0.01, and crafter name. It also compares
        /// every custom key in the union of both items except the equip tick, so ExtraSlots keys
        /// and eitr count here; crafterID is not compared. A missing key equals an empty value.
        /// </summary>
        internal static bool FullJewelMatch(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a == null || b == null)
                return false;
            try
            {
                string pa = a.m_dropPrefab != null ? Utils.GetPrefabName(a.m_dropPrefab) : "";
                string pb = b.m_dropPrefab != null ? Utils.GetPrefabName(b.m_dropPrefab) : "";
                if (!string.Equals(pa, pb, StringComparison.Ordinal))
                    return false;
                if (a.m_quality != b.m_quality)
                    return false;
                if (a.m_shared != null && b.m_shared != null && a.m_shared.m_name != b.m_shared.m_name)
                    return false;
                if (Math.Abs(a.m_durability - b.m_durability) > 0.01f)
                    return false;
                if (!string.Equals(a.m_crafterName ?? "", b.m_crafterName ?? "", StringComparison.Ordinal))
                    return false;
                if (a.m_customData == null && b.m_customData == null)
                    return true;
                if (a.m_customData == null || b.m_customData == null)
                    return false;
                HashSet<string> keys = new HashSet<string>(a.m_customData.Keys);
                foreach (string k in b.m_customData.Keys)
                    keys.Add(k);
                foreach (string k in keys)
                {
                    if (k == "mr_jewel_eq")
                        continue;
                    string va;
                    if (!a.m_customData.TryGetValue(k, out va))
                        va = "";
                    string vb;
                    if (!b.m_customData.TryGetValue(k, out vb))
                        vb = "";
                    if (!string.Equals(va ?? "", vb ?? "", StringComparison.Ordinal))
                        return false;
                }
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.FullJewelMatch", ex); return false; }
        }

        /// <summary>
        /// Returns 0 when the tick is missing or unparsable, so such items sort last in
        /// RestoreWorn.
        /// </summary>
        internal static long OrdOf(ItemDrop.ItemData it)
        {
            string v;
            long o;
            if (it != null && it.m_customData != null && it.m_customData.TryGetValue("mr_jewel_eq", out v)
                && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out o))
                return o;
            return 0L;
        }

        private static bool IsVanillaTrinket(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return false;
            return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket
                && !MagiaAmulet.IsAmulet(it);
        }

        /// <summary>
        /// Takes every worn rune amulet off through the native unequip. The flag is cleared first
        /// so UnequipPre does not intercept the call.
        /// </summary>
        private static void UnequipRuneJewelry(Player p)
        {
            if (p == null)
                return;
            Inventory inv = p.GetInventory();
            if (inv == null)
                return;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it == null || !it.m_equipped || !MagiaAmulet.IsAmulet(it))
                    continue;
                it.m_equipped = false;
                try
                {
                    p.UnequipItem(it, false);
                }
                catch (Exception ex)
                {
                    it.m_equipped = false;
                    MagiaLog.Site("MagiaJewelryEquip.UnequipRune", ex);
                }
            }
        }

        /// <summary>
        /// Gathers the worn amulets, stamping untagged ones only outside the warm window. If the
        /// rule says a vanilla trinket excludes rune jewelry, all worn amulets are taken off.
        /// Otherwise the two newest by tick stay worn and the rest are unequipped, and the trinket
        /// field is pointed at the newest amulet when the rule allows the write and the field does
        /// not already hold one of the two.
        /// </summary>
        internal static void RestoreWorn(Player p)
        {
            if (p == null || p != Player.m_localPlayer)
                return;
            try
            {
                Inventory inv = p.GetInventory();
                if (inv == null)
                    return;
                List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it == null || !it.m_equipped || !MagiaAmulet.IsAmulet(it))
                        continue;
                    if (string.IsNullOrEmpty(InstanceIdOf(it)) && Time.unscaledTime > s_dedupeUntil)
                        StampOrd(it);
                    worn.Add(it);
                }
                bool trinketIsVanilla = IsVanillaTrinket(TrinketOf(p));
                if (MagiaJewelry4166Rules.ShouldUnequipRuneJewelry(trinketIsVanilla))
                {
                    if (worn.Count > 0)
                        UnequipRuneJewelry(p);
                    return;
                }
                if (worn.Count == 0)
                    return;
                // Sorts newest first. Example: ticks 300, 100, 200 give the order 300, 200, 100,
                // and the item with tick 100 is taken off.
                worn.Sort(delegate(ItemDrop.ItemData a, ItemDrop.ItemData b)
                {
                    return OrdOf(b).CompareTo(OrdOf(a));
                });
                for (int i = 0; i < worn.Count; i++)
                {
                    if (i < 2)
                        worn[i].m_equipped = true;
                    else
                    {
                        worn[i].m_equipped = false;
                        try
                        {
                            p.UnequipItem(worn[i], false);
                        }
                        catch (Exception ex)
                        {
                            worn[i].m_equipped = false;
                            MagiaLog.Site("MagiaJewelryEquip.RestoreUnequip", ex);
                        }
                    }
                }
                if (s_trinket != null && worn.Count > 0)
                {
                    ItemDrop.ItemData cur = TrinketOf(p);
                    bool curNull = cur == null;
                    bool curMine = cur != null && MagiaAmulet.IsAmulet(cur);
                    bool curVanilla = IsVanillaTrinket(cur);
                    if (!MagiaJewelry4166Rules.MayWriteTrinketSlot(curNull, curMine, curVanilla))
                        return;
                    bool curOurs = false;
                    // Checks whether the field already holds one of the kept two, so a correct
                    // field is left as it is.
                    for (int i = 0; i < worn.Count && i < 2; i++)
                    {
                        if (ReferenceEquals(cur, worn[i]))
                        {
                            curOurs = true;
                            break;
                        }
                    }
                    if (!curOurs)
                    {
                        try
                        {
                            s_trinket.SetValue(p, worn[0]);
                            worn[0].m_equipped = true;
                        }
                        catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.RestoreTrinket", ex); }
                    }
                    // Marks the kept two equipped again after the field write.
                    for (int i = 0; i < worn.Count && i < 2; i++)
                        worn[i].m_equipped = true;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaJewelryEquip.RestoreWorn", ex); }
        }

        /// <summary>
        /// Returns at most two worn amulets in inventory order, not tick order.
        /// </summary>
        internal static List<ItemDrop.ItemData> WornList(Player p)
        {
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>(2);
            if (p == null)
                return list;
            Inventory inv = p.GetInventory();
            if (inv == null)
                return list;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it != null && it.m_equipped && MagiaAmulet.IsAmulet(it))
                {
                    list.Add(it);
                    if (list.Count >= 2)
                        break;
                }
            }

            return list;
        }
    }
}
