/*
 * Rescues the local player at low health with the Berkano effect: it heals and inserts a special
 * rescue food into the player's food list. Frame is the entry point and runs at most every 0.2
 * seconds; it checks the trigger rules, asks MagiaPasEssenceAuth to spend the cost, heals, then
 * adds the food. The rescue food is recognised by its name or by a custom-data key, and one in the
 * food list blocks a new rescue. Glyph sprite and texture are built lazily and cached in static
 * fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pas Berkano ≤10 HP: leczenie do 100 HP (nie ponad max HP), jedzenie ratunkowe na 6 min
    /// zajmujące wolny slot, koszt 3 Esencji przez MagiaPasEssenceAuth.
    /// Rdzeń czysty w RuneBerkanoRescueRules.manual.cs.
    /// </summary>
    internal static class MagiaBeltBerkanoRescue
    {
        /// <summary>
        /// Field accessor for Player.m_foods, created on first use and reused.
        /// </summary>
        private static AccessTools.FieldRef<Player, List<Player.Food>> s_foods;
        private static float s_nextCheck;
        private static Sprite s_glyphSprite;
        private static Texture2D s_glyphTex;

        /// <summary>
        /// Ignores any player other than the local one.
        /// </summary>
        internal static void Frame(Player lp)
        {
            if (lp == null || lp != Player.m_localPlayer)
                return;
            try
            {
                // Unscaled time keeps the 0.2-second throttle working while game time is slowed or
                // paused.
                float now = UnityEngine.Time.unscaledTime;
                if (now < s_nextCheck)
                    return;
                s_nextCheck = now + 0.2f;

                if (!MagiaBeltSowilo.LocalOn(MagiaBeltBerkanoRescueRules.EffectId))
                    return;
                float hp = lp.GetHealth();
                bool busy = HasRescueFood(lp);
                int foodN = FoodCount(lp);
                float ess = MagiaBeltState.Essence;
                // The local checks run before any essence request, so nothing is spent when the
                // rescue cannot fire.
                if (!MagiaBeltBerkanoRescueRules.ShouldTrigger(hp, true, busy, foodN, ess, MagiaFoodCap.Max))
                    return;
                // Essence is spent before healing, so a refused spend stops the whole rescue.
                if (!MagiaPasEssenceAuth.RequestSpend(MagiaBeltBerkanoRescueRules.EssenceCost))
                    return;

                float maxHp = lp.GetMaxHealth();
                // For example 8 HP with max 150 heals 92, reaching 100.
                float heal = MagiaBeltBerkanoRescueRules.HealAmount(hp, maxHp);
                if (heal > 0f)
                {
                    try { lp.Heal(heal, true); }
                    catch (Exception e) { MagiaLog.Site("MagiaBeltBerkanoRescue.Heal", e); }
                }
                // The heal is not undone when no slot is free; only a warning is logged.
                if (!TryAddRescueFood(lp))
                {
                    try
                    {
                        MagiaRunicznaPlugin.Log?.LogWarning(
                            "[690] Ratunek Berkano: heal OK, ale brak wolnego slotu jedzenia.");
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaBeltBerkanoRescue.FoodWarn", e); }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltBerkanoRescue.Frame", e);
            }
        }

        /// <summary>
        /// Matches a food entry either by the exact rescue name or by its item carrying FoodKey in
        /// custom data; failures are logged and count as no rescue food.
        /// </summary>
        internal static bool HasRescueFood(Player p)
        {
            try
            {
                List<Player.Food> foods = p != null ? p.GetFoods() : null;
                if (foods == null)
                    return false;
                for (int i = 0; i < foods.Count; i++)
                {
                    Player.Food f = foods[i];
                    if (f == null)
                        continue;
                    if (MagiaBeltBerkanoRescueRules.IsRescueFoodName(f.m_name))
                        return true;
                    if (f.m_item != null && f.m_item.m_customData != null
                        && f.m_item.m_customData.ContainsKey(MagiaBeltBerkanoRescueRules.FoodKey))
                        return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltBerkanoRescue.HasFood", e); }
            return false;
        }

        /// <summary>
        /// Same two-way check as HasRescueFood for a single entry.
        /// </summary>
        internal static bool IsRescueFood(Player.Food f)
        {
            if (f == null)
                return false;
            if (MagiaBeltBerkanoRescueRules.IsRescueFoodName(f.m_name))
                return true;
            return f.m_item != null && f.m_item.m_customData != null
                && f.m_item.m_customData.ContainsKey(MagiaBeltBerkanoRescueRules.FoodKey);
        }

        /// <summary>
        /// On an exception it reports 3 foods in use.
        /// </summary>
        private static int FoodCount(Player p)
        {
            try
            {
                List<Player.Food> foods = p.GetFoods();
                return foods != null ? foods.Count : 0;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltBerkanoRescue.FoodCount", e); return 3; }
        }

        /// <summary>
        /// Appends straight to the m_foods list and rechecks the free slot against the live list
        /// first.
        /// </summary>
        private static bool TryAddRescueFood(Player p)
        {
            try
            {
                if (s_foods == null)
                    s_foods = AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");
                List<Player.Food> foods = s_foods.Invoke(p);
                if (foods == null || !MagiaFoodCapRules.HasFreeSlot(foods.Count, MagiaFoodCap.Max))
                    return false;
                ItemDrop.ItemData item = BuildFoodItem();
                if (item == null)
                    return false;
                // The food gives no health, stamina or eitr; it only occupies a slot for 360
                // seconds.
                Player.Food food = new Player.Food
                {
                    m_name = MagiaBeltBerkanoRescueRules.FoodName,
                    m_item = item,
                    m_time = MagiaBeltBerkanoRescueRules.FoodDurationSec,
                    m_health = 0f,
                    m_stamina = 0f,
                    m_eitr = 0f
                };
                foods.Add(food);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltBerkanoRescue.AddFood", e); return false; }
        }

        /// <summary>
        /// Builds a one-item consumable tagged with FoodKey so HasRescueFood can find it even if
        /// the name differs.
        /// </summary>
        private static ItemDrop.ItemData BuildFoodItem()
        {
            ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData
            {
                m_name = MagiaBeltBerkanoRescueRules.FoodName,
                m_itemType = ItemDrop.ItemData.ItemType.Consumable,
                m_maxStackSize = 1,
                m_food = 0f,
                m_foodStamina = 0f,
                m_foodEitr = 0f,
                m_foodBurnTime = MagiaBeltBerkanoRescueRules.FoodDurationSec
            };
            try
            {
                if (ObjectDB.instance != null)
                {
                    // Borrows Honey's icons when the prefab exists; otherwise the item has no
                    // icon.
                    GameObject gp = ObjectDB.instance.GetItemPrefab("Honey");
                    ItemDrop drop = gp != null ? gp.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                        && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                        shared.m_icons = drop.m_itemData.m_shared.m_icons;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltBerkanoRescue.IconTpl", e); }
            return new ItemDrop.ItemData
            {
                m_shared = shared,
                m_stack = 1,
                m_durability = 100f,
                m_quality = 1,
                m_variant = 0,
                m_customData = new Dictionary<string, string>
                {
                    { MagiaBeltBerkanoRescueRules.FoodKey, "1" }
                }
            };
        }

        /// <summary>
        /// The sprite uses the whole texture, a centred pivot and 100 pixels per unit; a missing
        /// texture returns null and is tried again on the next call.
        /// </summary>
        internal static Sprite GlyphSprite()
        {
            if (s_glyphSprite != null)
                return s_glyphSprite;
            try
            {
                s_glyphTex = MagiaRuneGlyphs.Texture(MagiaRuneId.Berkano);
                if (s_glyphTex == null)
                    return null;
                s_glyphSprite = Sprite.Create(s_glyphTex,
                    new Rect(0f, 0f, s_glyphTex.width, s_glyphTex.height),
                    new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltBerkanoRescue.Glyph", e); }
            return s_glyphSprite;
        }

        /// <summary>
        /// Builds the sprite on demand, since that also loads the texture.
        /// </summary>
        internal static Texture2D GlyphTexture()
        {
            if (s_glyphTex != null)
                return s_glyphTex;
            GlyphSprite();
            return s_glyphTex;
        }
    }
}
