// Replacement for the Jotunn library: ItemManager - custom items, recipes and status effects, put into the
// game's ObjectDB when it awakes; OnItemsRegistered fires afterwards.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager s_instance;
        public static ItemManager Instance => s_instance ??= new ItemManager();

        public static event Action OnItemsRegistered;

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid()) { Main.Log.LogWarning($"AddItem: {customItem} has no prefab with an ItemDrop"); return false; }
            string name = customItem.ItemPrefab.name;
            if (Items.Exists(i => i.ItemPrefab != null && i.ItemPrefab.name == name)) { Main.Log.LogWarning($"AddItem: {name} is already added"); return false; }
            // Jotunn's own AddItem also adds the item's prefab to PrefabManager when it is not
            // there yet. This stub leaves PrefabManager.Prefabs unchanged, so a custom item is not
            // among that dictionary's entries.
            Items.Add(customItem);
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            if (Registration.Registered) Registration.RegisterItem(customItem);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || !customRecipe.IsValid()) { Main.Log.LogWarning("AddRecipe: no recipe"); return false; }
            string name = customRecipe.Recipe.name;
            if (Recipes.Exists(r => r.Recipe.name == name)) { Main.Log.LogWarning($"AddRecipe: {name} is already added"); return false; }
            Recipes.Add(customRecipe);
            if (Registration.Registered) Registration.RegisterRecipe(customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid()) { Main.Log.LogWarning("AddStatusEffect: no status effect"); return false; }
            string name = customStatusEffect.StatusEffect.name;
            if (string.IsNullOrEmpty(name)) { Main.Log.LogWarning("AddStatusEffect: a status effect needs a name"); return false; }
            if (StatusEffects.Exists(s => s.StatusEffect.name == name)) { Main.Log.LogWarning($"AddStatusEffect: {name} is already added"); return false; }
            StatusEffects.Add(customStatusEffect);
            if (Registration.Registered) Registration.RegisterStatusEffect(customStatusEffect);
            return true;
        }

        internal static void FireItemsRegistered() => Registration.Fire(OnItemsRegistered, nameof(OnItemsRegistered));
    }
}
