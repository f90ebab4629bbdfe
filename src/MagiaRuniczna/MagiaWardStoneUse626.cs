/*
 * Lets the local player use an engraved ward stone from the inventory or hotbar as a build tool
 * whose table holds only the ward piece. A Harmony prefix on Humanoid.UseItem takes over the use.
 * It snapshots the shared item type and build table once, switches the shared data to Tool with a
 * lazily built static PieceTable, and toggles equip. A per-player component holds the selected,
 * reserved and snapshot state. Reserve and Finish mark a placement and remove one stone.
 * LateUpdate then unequips it and restores the shared data, and it also restores as soon as the
 * stone stops being an equipped tool.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Użycie kamienia z runą z ekwipunku lub paska otwiera własną tablę
    // budowy z jednym piece; wspólne dane przedmiotu są potem przywracane.

    internal sealed class MagiaWardStoneUse626 : MonoBehaviour
    {
        private Player _player;
        private ItemDrop.ItemData _selected;
        private ItemDrop.ItemData _reserved;
        private bool _consume;
        /// <summary>
        /// Static and kept across scene loads, so one table serves every player component.
        /// </summary>
        private static PieceTable _table;
        private MagiaWardStoneSharedRules.SharedSnap _sharedSnap;
        private ItemDrop.ItemData _sharedItem;

        /// <summary>
        /// Returning false from the prefix skips the game's own UseItem.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(Humanoid), "UseItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(MagiaWardStoneUse626), "UsePrefix"));
        }

        private static bool UsePrefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            var p = __instance as Player;
            // Anything other than the local player using a ward stone goes to the original
            // UseItem.
            if (p == null || p != Player.m_localPlayer || !MagiaWardStone.IsOurs(item)) return true;
            var inv = p.GetInventory();
            // Use is blocked for items from another inventory, items the player does not hold, or
            // a dead player.
            if ((inventory != null && inventory != inv) || !inv.ContainsItem(item) || p.IsDead()) return false;
            if (MagiaWardStone.RuneOf(item) < 0)
            {
                p.Message(MessageHud.MessageType.Center, "Najpierw wyryj runę w Zaklinaniu Kręgu.");
                return false;
            }
            // Built on first use from the registered piece prefab. If that prefab is missing, the
            // use does nothing, and the next use tries again.
            if (_table == null)
            {
                // własna tabla z jednym piece kamienia
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(MagiaWardStoneRules.PiecePrefab) : null;
                if (prefab == null) return false;
                var go = new GameObject("RuneWorldWardPlacement626");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _table = go.AddComponent<PieceTable>();
                _table.m_pieces = new List<GameObject> { prefab };
                _table.m_canRemovePieces = false;
                _table.m_hideAdvancedMenu = true;
                _table.m_categories.Add(Piece.PieceCategory.Misc);
                _table.m_categoryLabels.Add("Runiczny kamień strażniczy");
                _table.SetCategory(Piece.PieceCategory.Misc);
            }
            Piece piece = _table.m_pieces[0].GetComponent<Piece>();
            // piece kamienia dopisany do znanych gracza
            var addKnown = AccessTools.Method(typeof(Player), "AddKnownPiece");
            if (addKnown != null) addKnown.Invoke(p, new object[] { piece });
            var router = Ensure(p);
            // No new use is accepted while a consumed stone is waiting for LateUpdate.
            if (router._consume) return false;
            // Captures the original shared data only once per shared data, so a repeated use does
            // not snapshot the Tool state it set itself.
            if (router._sharedSnap.Captured && router._sharedItem.m_shared != item.m_shared) router.RestoreShared();
            if (!router._sharedSnap.Captured)
            {
                router._sharedSnap = MagiaWardStoneSharedRules.Capture((int)item.m_shared.m_itemType, item.m_shared.m_buildPieces);
                router._sharedItem = item;
            }
            // The change lands on shared data, so every stone sharing it acts as a tool until
            // RestoreShared runs.
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            item.m_shared.m_buildPieces = _table;
            router._selected = item;
            // Using an equipped stone unequips it, and LateUpdate then restores its data.
            // Otherwise the stone is equipped and the table's first slot is selected.
            if (p.IsItemEquiped(item)) p.UnequipItem(item, false);
            else
            {
                p.EquipItem(item, false);
                _table.SetSelected(Vector2Int.zero);
            }
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            return false;
        }

        /// <summary>
        /// Adds the component on first need and refreshes its player reference on every call.
        /// </summary>
        private static MagiaWardStoneUse626 Ensure(Player p)
        {
            var c = p.GetComponent<MagiaWardStoneUse626>();
            if (c == null) c = p.gameObject.AddComponent<MagiaWardStoneUse626>();
            c._player = p;
            return c;
        }

        internal static ItemDrop.ItemData Selected(Player p)
        {
            var c = p.GetComponent<MagiaWardStoneUse626>();
            // Null unless the selected stone is still both equipped and in the inventory.
            return c != null && c._selected != null && p.IsItemEquiped(c._selected)
                && p.GetInventory().ContainsItem(c._selected) ? c._selected : null;
        }

        internal static void Reserve(Player p, ItemDrop.ItemData item) { Ensure(p)._reserved = item; }

        /// <summary>
        /// On success with a reserved stone, one is removed right away, and _consume makes the next
        /// LateUpdate unequip it and restore. On failure the reservation is dropped.
        /// </summary>
        internal static void Finish(Player p, bool success)
        {
            var c = Ensure(p);
            c._consume = success && c._reserved != null;
            if (!success) c._reserved = null;
            else if (c._reserved != null) p.GetInventory().RemoveItem(c._reserved, 1);
        }

        private void LateUpdate()
        {
            if (!_consume)
            {
                // Outside a consume step, the data is restored once the selection is gone, is no
                // longer a Tool with a table, or is unequipped.
                if (_sharedSnap.Captured && (_selected == null || !StillTool(_selected)
                    || (_player != null && !_player.IsItemEquiped(_selected))))
                    RestoreShared();
                return;
            }
            _consume = false;
            var item = _reserved;
            // The reservation is cleared before the null checks, so each consume is handled once.
            _reserved = null;
            if (_player == null || item == null) return;
            _player.UnequipItem(item, false);
            if (_selected == item) _selected = null;
            RestoreShared();
        }

        private static bool StillTool(ItemDrop.ItemData item)
        {
            try
            {
                return item != null && item.m_shared != null
                    && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
                    && item.m_shared.m_buildPieces != null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardStoneUse626.StillTool", e); return false; }
        }

        // Przywraca wspólne dane przedmiotu sprzed użycia jako narzędzia.
        private void RestoreShared()
        {
            try
            {
                var item = _sharedItem;
                // Without a snapshot there is nothing to restore. The current values are passed in
                // so Restore_NEW can overwrite them.
                if (item == null || item.m_shared == null || !_sharedSnap.Captured) return;
                int itemType = (int)item.m_shared.m_itemType;
                object buildPieces = item.m_shared.m_buildPieces;
                MagiaWardStoneSharedRules.Restore_NEW(ref itemType, ref buildPieces, _sharedSnap);
                item.m_shared.m_itemType = (ItemDrop.ItemData.ItemType)itemType;
                item.m_shared.m_buildPieces = buildPieces as PieceTable;
                // Clearing the snapshot lets the next use capture fresh shared data.
                _sharedSnap = default(MagiaWardStoneSharedRules.SharedSnap);
                _sharedItem = null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardStoneUse626.RestoreShared", e); }
        }
    }
}
