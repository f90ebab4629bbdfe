/*
 * Recognises Magia rune items and rewrites their shared data into a single, unstackable tool with
 * no durability, value, food or attack cost, and gives them generated icons. IsMagiaRune compares
 * the shared name against a fixed token list, with or without a "$" prefix, and falls back to a
 * drop-prefab name that starts with "RuneOf". IsMagiaRuneName uses a looser "runeof" substring
 * fallback. HardenItemInstance runs the shared hardening first and then fixes the item's own
 * durability and stack, logging each failed step instead of throwing.
 */
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wspólne źródło ustawień SharedData dla run Magii: rozpoznawanie run,
    /// neutralizacja do trwałego narzędzia i ikony ekwipunku.
    /// </summary>
    public static class SharedRuneItemSetup
    {
        /// <summary>
        /// There are 24 tokens, matched without regard to case; entry i here pairs with entry i in
        /// RuneTokensDollar.
        /// </summary>
        private static readonly string[] RuneTokens = new string[]
        {
            "item_runeoflight", "item_runeofcalming", "item_runeofdancemacabre",
            "item_runeofshelter", "item_runeofhealing", "item_runeofisaz",
            "item_runeofjeran", "item_runeofeihwaz", "item_runeofkenaz",
            "item_runeofraidho", "item_runeoffehu", "item_runeoftiwaz",
            "item_runeofansuz", "item_runeofmannaz", "item_runeofuruz",
            "item_runeofalgiz", "item_runeofthurisaz", "item_runeofnaudiz",
            "item_runeoflaguz", "item_runeofingwaz", "item_runeofdagaz",
            "item_runeofgebo", "item_runeofehwaz",
            "item_runeofpertho"
        };

        /// <summary>
        /// Built once at type load, in the same order, so no "$" string is built per check.
        /// </summary>
        private static readonly string[] RuneTokensDollar = System.Array.ConvertAll(
            RuneTokens, t => "$" + t);

        /// <summary>
        /// Rozpoznaje runę Magii po shared.m_name (token lub "$" + token).
        /// Przedmioty-książki są wykluczone; zapasowo sprawdzana jest nazwa prefabu "RuneOf*".
        /// </summary>
        public static bool IsMagiaRune(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            // Book items are rejected before any name check, even when named like a rune.
            if (MagiaBookAccess.IsBookItem(item)) return false;
            string n = item.m_shared.m_name;
            if (string.IsNullOrEmpty(n)) return false;
            for (int i = 0; i < RuneTokens.Length; i++)
            {
                // Example: "$ITEM_RUNEOFKENAZ" fails the first comparison at the kenaz index and
                // matches the second.
                if (string.Equals(n, RuneTokens[i], System.StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(n, RuneTokensDollar[i], System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            try {
                // The fallback reads the cached prefab name; an exception is logged and the item
                // counts as not a rune.
                var dp = item.m_dropPrefab;
                if (dp != null && MagiaPrefabNameCache.Of(dp).StartsWith("RuneOf", System.StringComparison.OrdinalIgnoreCase))
                    return true;
            } catch (System.Exception ex) { MagiaLog.Site("SharedRuneItemSetup.IsMagiaRune#1", ex); }
            return false;
        }

        public static bool IsMagiaRuneName(string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName)) return false;
            for (int i = 0; i < RuneTokens.Length; i++)
            {
                if (string.Equals(sharedName, RuneTokens[i], System.StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(sharedName, RuneTokensDollar[i], System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            // This is looser than IsMagiaRune and has no book check: any name containing "runeof",
            // listed or not, returns true.
            return sharedName.IndexOf("runeof", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Neutralizuje SharedData runy: narzędzie bez konsumpcji, trwałości, wartości,
        /// jedzenia i efektów statusu. Bezpieczne przy wielokrotnym wywołaniu.
        /// </summary>
        public static void HardenAsPermanentTool(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            shared.m_buildPieces = null;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            // A stack size of 1 with no auto-stack keeps every rune a separate item.
            shared.m_maxStackSize = 1;
            shared.m_autoStack = false;
            // Durability is switched off, maximum durability is fixed at 100, and nothing drains
            // it.
            shared.m_useDurability = false;
            shared.m_destroyBroken = false;
            shared.m_durabilityDrain = 0f;
            shared.m_useDurabilityDrain = 0f;
            shared.m_durabilityPerLevel = 0f;
            shared.m_maxDurability = 100f;
            shared.m_canBeReparied = false;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            // All food and drink values are zeroed, and the consume effect is removed a few lines
            // below.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_foodRegen = 0f;
            shared.m_foodEatAnimTime = 0f;
            shared.m_isDrink = false;
            shared.m_consumeStatusEffect = null;
            shared.m_ammoType = "";
            // Both attacks are stripped of their costs; a null attack is skipped.
            ClearAttackConsume(shared.m_attack);
            ClearAttackConsume(shared.m_secondaryAttack);
        }

        /// <summary>
        /// Stosuje tę samą neutralizację do instancji ItemData: pełna trwałość i stos równy 1.
        /// </summary>
        public static void HardenItemInstance(ItemDrop.ItemData item)
        {
            if (item == null) return;
            // Przy wyłączonych książkach przedmiot-książka pozostaje nietknięty.
            try {
                // If the book check throws, the error is logged and hardening continues.
                if (MagiaBookAccess.IsBookItem(item) && !MagiaBookItem.IsEnabled)
                    return;
            } catch (System.Exception ex) { MagiaLog.Site("SharedRuneItemSetup.HardenItemInstance#1", ex); }
            // If the shared hardening fails, the method returns before touching durability or
            // stack.
            try { HardenAsPermanentTool(item.m_shared); }
            catch (System.Exception ex) { MagiaLog.Site("SharedRuneItemSetup.L119", ex); return; }
            try
            {
                // Read after hardening, so it reflects the new shared data; durability is only
                // ever raised here.
                float mx = item.GetMaxDurability();
                if (item.m_durability < mx) item.m_durability = mx;
            }
            catch (System.Exception ex) { MagiaLog.Site("SharedRuneItemSetup.HardenItemInstance#2", ex); }
            // A stack of 5 becomes 1; this method does not move the other 4 anywhere.
            item.m_stack = 1;
        }

        /// <summary>Ustawia ikony ekwipunku (256 px) wygenerowane z glifu runy.</summary>
        public static void ApplyQualityIcons(ItemDrop.ItemData.SharedData shared, Texture2D glyph, Color glyphTint)
        {
            if (shared == null) return;
            // If the generator returns null or an empty array, the existing icons are kept.
            Sprite[] icons = SharedRuneItemVisual.MakeInventoryIcons(glyph, glyphTint, 256);
            if (icons == null || icons.Length == 0) return;
            shared.m_icons = icons;
            // The variant count is kept equal to the number of new sprites.
            shared.m_variants = icons.Length;
        }

        private static void ClearAttackConsume(Attack atk)
        {
            if (atk == null) return;
            atk.m_consumeItem = false;
            atk.m_attackStamina = 0f;
            atk.m_attackEitr = 0f;
            atk.m_attackHealth = 0f;
            atk.m_attackProjectile = null;
            atk.m_attackType = Attack.AttackType.None;
            // Each of the last three fields has its own try, so one failure does not skip the
            // others.
            try { atk.m_attackAnimation = ""; }
            catch (System.Exception ex) { MagiaLog.Site("SharedRuneItemSetup.ClearAttackConsume#1", ex); }
            try { atk.m_hitTerrain = false; }
            catch (System.Exception ex) { MagiaLog.Site("SharedRuneItemSetup.ClearAttackConsume#2", ex); }
            try { atk.m_hitFriendly = false; }
            catch (System.Exception ex) { MagiaLog.Site("SharedRuneItemSetup.ClearAttackConsume#3", ex); }
        }
    }
}
