/*
 * Spawns item drops for the materials of a fixed recipe string at a world position.
 * DropRecipeMaterials parses the recipe and passes each entry to DropOne, and DropOnePublic
 * exposes DropOne for a single item. DropOne finds the prefab in ObjectDB, falling back to
 * ZNetScene. It then splits the amount into stacks no larger than the item's maximum stack size.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>742: zwrot mats via ItemDrop.DropItem API (manual drop broke stack display).</summary>
    internal static class MagiaWardRecover
    {
        internal static void DropRecipeMaterials(Vector3 at)
        {
            try
            {
                // MagiaWardStoneRules.Recipe turns the string into pairs whose Key is the prefab
                // name and whose Value is the amount.
                var parts = MagiaWardStoneRules.Recipe("FineWood:10,GreydwarfEye:5,SurtlingCore:1");
                for (int i = 0; i < parts.Count; i++)
                    DropOne(at, parts[i].Key, parts[i].Value);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardRecover.DropRecipe", e); }
        }

        internal static void DropOnePublic(Vector3 at, string prefab, int amount)
        {
            DropOne(at, prefab, amount);
        }

        static void DropOne(Vector3 at, string prefab, int amount)
        {
            if (amount <= 0 || string.IsNullOrEmpty(prefab)) return;
            GameObject go = null;
            try
            {
                if (ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(prefab);
                if (go == null && ZNetScene.instance != null) go = ZNetScene.instance.GetPrefab(prefab);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardRecover.DropOne#" + prefab, e); }
            if (go == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("WardRecover: brak " + prefab);
                return;
            }
            var item = go.GetComponent<ItemDrop>();
            if (item?.m_itemData == null) return;
            int left = amount;
            // Example: amount 25 with a max stack of 10 drops 10, 10 and 5. Without shared data
            // the whole amount becomes one stack.
            int maxStack = Math.Max(1, item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_maxStackSize : amount);
            while (left > 0)
            {
                int st = Math.Min(left, maxStack);
                // Each stack gets its own clone, so setting m_stack does not change the prefab's
                // item data.
                var data = item.m_itemData.Clone();
                data.m_dropPrefab = go;
                data.m_stack = st;
                // Drops happen only while PreferDropItemApi_NEW is set; each stack lands within
                // 0.15 units of the point.
                if (MagiaDropItemRules.PreferDropItemApi_NEW)
                    ItemDrop.DropItem(data, st, at + UnityEngine.Random.insideUnitSphere * 0.15f, Quaternion.identity);
                left -= st;
            }
        }
    }
}
