/*
 * Keeps status effects in step with accessory items lying in the slot rows, and moves items out of
 * the hidden rows. Sync reads the four accessory slot positions and adds the equip status effect
 * of each unequipped item found there. s_added remembers which effects Sync itself added, so it
 * can remove them once the item is gone. Rescue sends items at row 4 or above to a free visible
 * cell, or drops them in front of the player, then logs and shows the counts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Dodatki włożone w sloty Rune World dają swój efekt statusu z m_shared,
// nawet gdy nie są założone.
// Etap 4: plecak widzi tylko rzędy 0–3. Przedmiot z ukrytych rzędów nie jest usuwany –
// wraca do zwykłego miejsca, a gdy brak wolnego, wypada przed postać.
namespace MagiaRuniczna
{
    internal static class MagiaSlotyExtra
    {
        /// <summary>
        /// True while at least one effect added by Sync is still recorded.
        /// </summary>
        internal static bool HasAdded => s_added.Count > 0;
        /// <summary>
        /// Name hashes of effects that Sync added. Effects the player already had are never
        /// recorded here, so Sync never removes them.
        /// </summary>
        private static readonly HashSet<int> s_added = new HashSet<int>();
        private static readonly MagiaSlotyRules.Slot[] Extra =
        {
            MagiaSlotyRules.Slot.Dodatek, MagiaSlotyRules.Slot.Dodatek2,
            MagiaSlotyRules.Slot.Dodatek3, MagiaSlotyRules.Slot.Blyskotka
        };

        internal static void Sync(Player p)
        {
            SEMan se = p.GetSEMan();
            Inventory inv = p.GetInventory();
            if (se == null || inv == null) return;
            var now = new HashSet<int>();
            // When slots are inactive, now stays empty, so the loop below removes every effect
            // Sync had added.
            if (MagiaSloty.Active)
            {
                foreach (var s in Extra)
                {
                    MagiaSlotyRules.Pos(s, out int x, out int y);
                    var it = inv.GetItemAt(x, y);
                    // Equipped items are skipped because equipping already applies their effect.
                    if (it == null || p.IsItemEquiped(it)) continue;
                    var eff = it.m_shared.m_equipStatusEffect;
                    if (eff != null) now.Add(eff.NameHash());
                }
            }
            foreach (int hash in now)
                if (!se.HaveStatusEffect(hash))
                {
                    se.AddStatusEffect(hash, false, 0, 0f, -1);
                    s_added.Add(hash);
                }
            // Stale hashes are collected first because s_added cannot be changed while it is being
            // enumerated.
            var stale = new List<int>();
            foreach (int hash in s_added) if (!now.Contains(hash)) stale.Add(hash);
            foreach (int hash in stale)
            {
                s_added.Remove(hash);
                // The hash always leaves s_added, but the effect stays on the player if an
                // equipped item also provides it.
                if (!EquippedHas(p, hash)) se.RemoveStatusEffect(hash, true);
            }
        }

        private static bool EquippedHas(Player p, int hash)
        {
            foreach (var it in p.GetInventory().GetEquippedItems())
            {
                var eff = it.m_shared.m_equipStatusEffect;
                if (eff != null && eff.NameHash() == hash) return true;
            }
            return false;
        }

        internal static void Rescue(Player p, bool onlyOutside = false)
        {
            Inventory inv = p.GetInventory();
            var items = new List<ItemDrop.ItemData>();
            foreach (var it in inv.GetAllItems())
            {
                if (it == null || it.m_gridPos.y < 4) continue;
                // With onlyOutside, items on a position that FromPos maps to a slot stay put, and
                // only stray items in the hidden rows move.
                if (onlyOutside && MagiaSlotyRules.FromPos(it.m_gridPos.x, it.m_gridPos.y, out _)) continue;
                items.Add(it);
            }
            if (items.Count == 0) return;
            int back = 0, drop = 0;
            foreach (var it in items)
            {
                // The free cell is searched again for each item, after the previous item has been
                // moved into rows 0–3.
                Vector2i free = MagiaSlotyInv.FreeMain(inv);
                if (free.x >= 0) { it.m_gridPos = free; back++; continue; }
                if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
                inv.RemoveItem(it);
                ItemDrop.DropItem(it, it.m_stack,
                    p.transform.position + p.transform.forward * 1.5f + Vector3.up, Quaternion.identity);
                drop++;
            }
            // Changed is invoked once through Traverse after all the moves.
            Traverse.Create(inv).Method("Changed", new object[] { false, false }).GetValue();
            MagiaRunicznaPlugin.Log?.LogInfo("[sloty] sloty wyłączone – przedmioty z ukrytych rzędów: do plecaka " + back
                + ", przed postać " + drop);
            p.Message(MessageHud.MessageType.Center,
                (onlyOutside ? "Przedmioty spoza slotów: " : "Sloty Rune World wyłączone: ")
                + back + " przedmiotów wróciło do plecaka" + (drop > 0 ? ", " + drop + " leży przed tobą" : ""));
        }
    }
}
