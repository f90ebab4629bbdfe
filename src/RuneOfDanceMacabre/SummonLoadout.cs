/*
 * Rewrites a humanoid's equipment tables so a summoned minion carries a weapon matching its summon
 * kind. Force pools items from the random weapon list, random sets and default items. It picks a
 * bow for archers or a melee weapon for other kinds, rebuilds the default items around that pick
 * and empties the random tables. The checks at the end decide by item data, or by prefab name,
 * what counts as bow, ammo or weapon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RuneOfDanceMacabre {
    /// <summary>Sprawia, że przywołany minion realnie używa broni zgodnej z typem przywołania.</summary>
    internal static class SummonLoadout {
        public static void Force(Humanoid h, SummonKind kind) {
            if (h == null) return;
            bool bow = kind == SummonKind.Archer;
            // Upiór, Duch i Ulv: bez zmian wyposażenia.
            if (kind == SummonKind.Wraith || kind == SummonKind.Ghost || kind == SummonKind.Ulv) return;

            // Zbierz pulę broni z wszystkich tabel (losowa + zestawy + domyślne).
            var pool = new List<GameObject>();
            AddAll(h.m_randomWeapon, pool);
            if (h.m_randomSets != null)
                foreach (var set in h.m_randomSets) { if (set == null) continue; AddAll(set.m_items, pool); }
            AddAll(h.m_defaultItems, pool);

            // Pasująca broń: łuk (kind=Archer) lub miecz/maczuga (inne typy).
            GameObject weapon = null;
            if (bow) weapon = Find(pool, IsBow);
            else {
                // Skeletons first look for a non-bow whose lowercased name contains "sword".
                // Failing that, they and every other non-archer kind take the first non-bow weapon
                // in pool order.
                if (kind == SummonKind.Skeleton)
                    weapon = Find(pool, (g) => !IsBow(g) && Lower(g).Contains("sword"));
                if (weapon == null) weapon = Find(pool, (g) => IsWeapon(g) && !IsBow(g));
            }

            var items = new List<GameObject>();
            if (h.m_defaultItems != null)
                foreach (var g in h.m_defaultItems) {
                    if (g == null) continue;
                    if (IsWeapon(g) && g != weapon) continue;        // wyrzuć vanilla weapon, zostaw pasującą
                    if (!bow && IsAmmo(g)) continue;                 // nie dawaj strzał szkieletowi-melee
                    items.Add(g);
                }
            // The pick may come from a random table rather than the defaults, so it is appended
            // here when missing.
            if (weapon != null && !items.Contains(weapon)) items.Add(weapon);
            if (bow) {
                var ammo = Find(pool, IsAmmo);                       // wyposaż w strzały
                if (ammo != null && !items.Contains(ammo)) items.Add(ammo);
            }

            // With no matching weapon the prefab keeps its original tables, and the list built
            // above is dropped.
            if (weapon == null) {
                RuneOfDanceMacabrePlugin.Log.LogWarning($"Dance: brak broni pasującej do {kind} w tabelach prefabu – zostawiam vanilla.");
                return;
            }
            h.m_defaultItems = items.ToArray();
            // Empty arrays replace the random tables, leaving the rebuilt default items as the
            // only entries across these three fields.
            h.m_randomWeapon = new GameObject[0];   // wyłącz losowanie broni
            h.m_randomSets = new Humanoid.ItemSet[0];   // wyłącz vanilla armor/random sets
            RuneOfDanceMacabrePlugin.Log.LogInfo($"Dance: {kind} → broń {weapon.name} (losowanie vanilla wyłączone).");
        }

        private static GameObject Find(List<GameObject> pool, Func<GameObject, bool> f) {
            // Returns the first match in pool order, so the insertion order of AddAll (random
            // weapons, then sets, then defaults) decides which match wins.
            foreach (var g in pool) if (f(g)) return g;
            return null;
        }

        // ---------- klasyfikacja przedmiotów ----------
        private static string Lower(GameObject g) { return (g.name ?? "").ToLowerInvariant(); }

        private static ItemDrop.ItemData.SharedData Shared(GameObject g) {
            var it = g != null ? g.GetComponent<ItemDrop>() : null;
            return it != null && it.m_itemData != null ? it.m_itemData.m_shared : null;
        }

        private static bool IsBow(GameObject g) {
            var s = Shared(g);
            // Item data wins; the name test is used only when there is no ItemDrop or shared data.
            if (s != null) return s.m_itemType == ItemDrop.ItemData.ItemType.Bow || s.m_skillType == Skills.SkillType.Bows;
            return Lower(g).Contains("bow");
        }

        private static bool IsAmmo(GameObject g) {
            var s = Shared(g);
            if (s != null) return s.m_itemType == ItemDrop.ItemData.ItemType.Ammo || s.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
            return Lower(g).Contains("arrow");
        }

        private static bool IsWeapon(GameObject g) {
            var s = Shared(g);
            // Without item data a name match decides, e.g. a prefab named "Club" lowercases to
            // "club" and counts. Bows count as weapons too, which is why callers add !IsBow.
            if (s == null) return Lower(g).Contains("sword") || Lower(g).Contains("axe") || Lower(g).Contains("mace") || Lower(g).Contains("club") || Lower(g).Contains("bow");
            switch (s.m_itemType) {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow: return true;
                default: return false;
            }
        }

        private static void AddAll(GameObject[] arr, List<GameObject> pool) {
            if (arr == null) return;
            // Skips nulls and duplicates, so an item listed both in a set and in the defaults
            // enters the pool once.
            foreach (var g in arr) if (g != null && !pool.Contains(g)) pool.Add(g);
        }
    }
}
