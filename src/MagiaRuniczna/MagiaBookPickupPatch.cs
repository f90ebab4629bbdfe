/*
 * Two Harmony postfixes. PostAdd runs after the local player's inventory gains an item that maps
 * to a rune. It raises that rune's unlock from the item quality, ensures the player has the book,
 * unequips and removes the item, flushes state and shows a message. PostInteract sends a container
 * opened by the local player to MagiaBookInventory.SweepContainer. The shared InvGuard counter is
 * raised around the conversion so that any AddItem call made meanwhile returns at once instead of
 * converting again.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Przedmiot runy trafiający do ekwipunku lokalnego gracza → odblokowanie
    /// w Księdze (poziom z jakości przedmiotu), Księga zapewniona, a sam
    /// przedmiot usunięty z ekwipunku. Wyłącznik:
    /// <see cref="MagiaBookInventory.PickupConvertEnabled"/>.
    ///
    /// Patchujemy jednoznacznie przeciążenie jednoargumentowe
    /// <c>Inventory.AddItem(ItemData)</c>.
    /// </summary>
    internal static class MagiaBookPickupPatch
    {
        /// <summary>
        /// Picks the single-argument AddItem overload by its parameter types. If it is not found,
        /// nothing is patched and nothing is logged.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Inventory), "AddItem",
                    new Type[] { typeof(ItemDrop.ItemData) });
                if (m != null)
                    harmony.Patch(m, postfix: new HarmonyMethod(
                        typeof(MagiaBookPickupPatch), nameof(PostAdd)));
            }
            catch (Exception ex) { MagiaRunicznaPlugin.Log.LogWarning("BookPickupPatch: " + ex.Message); }
        }

        /// <summary>
        /// Checks run cheapest first. Adds that failed (__result false) or carried a null item are
        /// ignored.
        /// </summary>
        private static void PostAdd(Inventory __instance, ItemDrop.ItemData item, bool __result)
        {
            // Above zero while a conversion is running, which stops nested AddItem calls from
            // re-entering.
            if (MagiaBookInventory.InvGuard > 0) return;
            if (!MagiaBookItem.IsEnabled) return;
            if (MagiaBookInventory.PickupConvertEnabled == null
                || !MagiaBookInventory.PickupConvertEnabled.Value) return;
            if (!__result || item == null) return;
            try
            {
                Player pl = Player.m_localPlayer;
                // Only the local player's own inventory is converted. Additions to containers or
                // other players' inventories are left alone.
                if (pl == null || pl.GetInventory() != __instance) return;
                // The book itself is never converted.
                if (MagiaBookAccess.IsBookItem(item)) return;
                // MayConvert decides from whether the item is a magia rune and its item type name.
                // Items with null shared data skip this check.
                if (item.m_shared != null &&
                    !MagiaBookRules956.MayConvert(SharedRuneItemSetup.IsMagiaRune(item),
                        item.m_shared.m_itemType.ToString())) return;
                MagiaRuneId id;
                // Conversion needs a rune id. An item that does not map stays in the inventory.
                bool mapped = MagiaBookInventory.TryMapItemToId(item, out id);
                if (!mapped && !SharedRuneItemSetup.IsMagiaRune(item)) return;
                if (!mapped) return;
                // Raised before any change and lowered in finally, so a throw cannot leave the
                // guard stuck.
                MagiaBookInventory.InvGuard++;
                try
                {
                    // Quality becomes a level from 1 to 4. Examples: quality 0 → 1, 3 → 3, 7 → 4.
                    int q = Mathf.Clamp(Mathf.Max(1, item.m_quality), 1, 4);
                    // The unlock and the book are done before the item is removed. If either
                    // throws, the outer catch logs it and the item stays.
                    MagiaBookState.RaiseUnlock(id, q);
                    MagiaBookInventory.EnsureBook(pl);
                    // Unequips before removal so the removed item is not left equipped. Each later
                    // step has its own try, so one failure does not skip the flush or the message.
                    try { if (pl.IsItemEquiped(item)) pl.UnequipItem(item, false); }
                    catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookInventory.PostAdd#1", e); }
                    try { __instance.RemoveItem(item); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookInventory.PostAdd#2", e); }
                    // Saves state only after the item is gone.
                    MagiaBookState.Flush();
                    try
                    {
                        pl.Message(MessageHud.MessageType.TopLeft, "→ Księga: " + MagiaBookAccess.DisplayName(id));
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookInventory.PostAdd#3", e); }
                    MagiaRunicznaPlugin.Log.LogInfo("Księga pickup-convert: " + id + " L" + q);
                }
                finally { MagiaBookInventory.InvGuard--; }
            }
            catch (Exception ex) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.pickup", "PostAdd: " + ex.Message, LogLevel.Warning); }
        }
    }

    /// <summary>
    /// Otwarcie skrzyni przez lokalnego gracza → przegląd jej zawartości
    /// (<see cref="MagiaBookInventory.SweepContainer"/>).
    /// </summary>
    internal static class MagiaBookChestOpenPatch
    {
        /// <summary>
        /// Prefers the three-argument Interact overload and falls back to any method named
        /// Interact.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Container), "Interact",
                    new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) });
                if (m == null)
                    m = AccessTools.Method(typeof(Container), "Interact");
                if (m != null)
                    harmony.Patch(m, postfix: new HarmonyMethod(
                        typeof(MagiaBookChestOpenPatch), nameof(PostInteract)));
                else
                    MagiaRunicznaPlugin.Log.LogWarning("BookChestOpen: Container.Interact not found");
            }
            catch (Exception ex) { MagiaRunicznaPlugin.Log.LogWarning("BookChestOpenPatch: " + ex.Message); }
        }

        /// <summary>
        /// A held interaction is ignored, and only the local player triggers a sweep.
        /// </summary>
        private static void PostInteract(Container __instance, Humanoid character, bool hold, bool alt)
        {
            if (hold) return;
            if (character == null || character != Player.m_localPlayer) return;
            // Sweep errors are logged. Because this is a postfix, the container interaction has
            // already finished.
            try { MagiaBookInventory.SweepContainer(__instance); }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaBookInventory.PostInteract#1", e); }
        }
    }
}
