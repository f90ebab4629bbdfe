/*
 * Keeps rune items from being used up and turns their Use action into an equip toggle, through
 * several Harmony patches. StartAttack is blocked while a rune or book is held. OnAttackTrigger's
 * prefix clears the attack's consume flag for runes, books and, when the admin option is on, other
 * items; for runes it also raises s_blockRemove, which the postfix lowers, so RemoveItem of a rune
 * is refused only while a trigger runs. ConsumeItem and CanConsumeItem return false for runes, and
 * UseItem equips or unequips them. Until Bind has run, the option counts as off.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Runy Magia Runiczna nie są zużywalne: znak musi zostać w ekwipunku.
    // Tutaj: blokada ataku runą, konsumpcji i RemoveItem podczas ataku;
    // „Use” = przełącznik założenia runy.
    internal static class RunePermanentPatch
    {
        /// <summary>
        /// Admin-only server option; it is null when Bind failed or has not run, and
        /// OnAttackTriggerPrefix then treats it as false.
        /// </summary>
        internal static ConfigEntry<bool> ThrowsNoConsumeCfg;

        /// <summary>
        /// True only between OnAttackTriggerPrefix marking a rune attack and
        /// OnAttackTriggerPostfix; RemoveItemPrefix reads it.
        /// </summary>
        static bool s_blockRemove;
        /// <summary>
        /// Keeps the catch-all warning in UseItemPrefix to a single log line while the plugin is
        /// loaded.
        /// </summary>
        static bool s_loggedUseItemNre;
        /// <summary>
        /// Cached accessor for Attack.m_weapon, created on first use in AttackWeapon.
        /// </summary>
        static AccessTools.FieldRef<Attack, ItemDrop.ItemData> s_weapon;

        internal static void Bind(ConfigFile cfg)
        {
            // Opcja serwera (admin): true = rzuty i zużywalne ataki nie zużywają przedmiotu;
            // domyślne false = vanilla.
            try
            {
                ThrowsNoConsumeCfg = cfg.Bind<bool>("Magia", "RzutyBezZuzyciaV1", false,
                    new ConfigDescription(
                        "0.40.937: true = rzucane i zużywalne ataki (włócznie, bomby) NIE zużywają " +
                        "przedmiotu (zachowanie do 0.40.936; rzucona włócznia zostaje też w ekwipunku). " +
                        "Domyślnie false – jak w grze. Synchronizowane z serwera.",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
            catch (Exception e) { MagiaLog.Site("RunePermanentPatch.Bind", e); }
        }

        public static void Apply(Harmony harmony)
        {
            try
            {
                // Each target is looked up separately and skipped if absent. Because all patching
                // sits in one try, an exception stops the remaining steps and is logged as an
                // error.
                var startAttack = AccessTools.Method(typeof(Humanoid), "StartAttack",
                    new[] { typeof(Character), typeof(bool) });

                if (startAttack != null)
                {
                    harmony.Patch(startAttack,
                        prefix: new HarmonyMethod(typeof(RunePermanentPatch), nameof(StartAttackPrefix)));
                }

                var onAttackTrigger = AccessTools.Method(typeof(Attack), "OnAttackTrigger");
                if (onAttackTrigger != null)
                {
                    harmony.Patch(onAttackTrigger,
                        prefix: new HarmonyMethod(typeof(RunePermanentPatch), nameof(OnAttackTriggerPrefix)),
                        postfix: new HarmonyMethod(typeof(RunePermanentPatch), nameof(OnAttackTriggerPostfix)));
                }

                var remove1 = AccessTools.Method(typeof(Inventory), "RemoveItem",
                    new[] { typeof(ItemDrop.ItemData) });
                if (remove1 != null)
                {
                    harmony.Patch(remove1,
                        prefix: new HarmonyMethod(typeof(RunePermanentPatch), nameof(RemoveItemPrefix)));
                }

                var remove2 = AccessTools.Method(typeof(Inventory), "RemoveItem",
                    new[] { typeof(ItemDrop.ItemData), typeof(int) });
                if (remove2 != null)
                {
                    harmony.Patch(remove2,
                        prefix: new HarmonyMethod(typeof(RunePermanentPatch), nameof(RemoveItemAmountPrefix)));
                }

                // Every method named ConsumeItem or CanConsumeItem declared directly on either
                // type is patched, whatever its parameters; this is why the prefixes find the item
                // through __args.
                Type[] ownerTypes = { typeof(Humanoid), typeof(Player) };
                foreach (var ownerType in ownerTypes)
                {
                    foreach (var method in AccessTools.GetDeclaredMethods(ownerType))
                    {
                        if (method.Name == "ConsumeItem")
                        {
                            harmony.Patch(method,
                                prefix: new HarmonyMethod(typeof(RunePermanentPatch), nameof(ConsumeItemPrefix)));
                        }
                        else if (method.Name == "CanConsumeItem")
                        {
                            harmony.Patch(method,
                                prefix: new HarmonyMethod(typeof(RunePermanentPatch), nameof(CanConsumeItemPrefix)));
                        }
                    }
                }

                // Use dla run: prefix na Humanoid.UseItem przełącza założenie runy zamiast zużycia.
                var useItemGeneric = AccessTools.Method(typeof(Humanoid), "UseItem");
                if (useItemGeneric != null)
                {
                    harmony.Patch(useItemGeneric,
                        prefix: new HarmonyMethod(typeof(RunePermanentPatch), nameof(UseItemPrefix)));
                }
                MagiaRunicznaPlugin.Log?.LogInfo("RunePermanentPatch aktywny (StartAttack/consume/RemoveItem/Use).");
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogError("RunePermanentPatch nie powiódł się: " + e);
            }
        }

        /// <summary>
        /// Returns the first ItemData argument, or null when there are no args, so one prefix
        /// serves any overload.
        /// </summary>
        static ItemDrop.ItemData FindItemArg(object[] args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
                if (args[i] is ItemDrop.ItemData d) return d;
            return null;
        }

        /// <summary>
        /// Checks the current weapon first, then both hand slots for players, so a rune or book in
        /// either hand counts. An exception from the first checks is logged, and the hand checks
        /// still run.
        /// </summary>
        static bool IsRuneWeapon(Humanoid h)
        {
            if (h == null) return false;
            try
            {
                if (SharedRuneItemSetup.IsMagiaRune(h.GetCurrentWeapon())) return true;
                if (MagiaBookAccess.IsBookItem(h.GetCurrentWeapon())) return true;
            }
            catch (Exception e) { MagiaLog.Site("RunePermanentPatch.IsRuneWeapon#1", e); }
            if (h is Player p)
            {
                if (SharedRuneItemSetup.IsMagiaRune(p.RightItem)) return true;
                if (SharedRuneItemSetup.IsMagiaRune(p.LeftItem)) return true;
                if (MagiaBookAccess.IsBookItem(p.RightItem) || MagiaBookAccess.IsBookItem(p.LeftItem))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returning false skips the original StartAttack and reports that no attack started.
        /// </summary>
        static bool StartAttackPrefix(Humanoid __instance, ref bool __result)
        {
            if (!IsRuneWeapon(__instance)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Reads m_weapon directly; if the accessor fails, it falls back to GetWeapon, and to null
        /// if that also throws.
        /// </summary>
        static ItemDrop.ItemData AttackWeapon(Attack atk)
        {
            try
            {
                if (s_weapon == null)
                    s_weapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
                return s_weapon(atk);
            }
            catch (Exception e)
            {
                MagiaLog.Site("RunePermanentPatch#L122", e);
                try { return atk.GetWeapon(); }
                catch (Exception e2) { MagiaLog.Site("RunePermanentPatch.L107", e2); return null; }
            }
        }

        static void OnAttackTriggerPrefix(Attack __instance)
        {
            try
            {
                if (__instance == null) return;
                ItemDrop.ItemData item = AttackWeapon(__instance);
                if (SharedRuneItemSetup.IsMagiaRune(item))
                {
                    // Runes get three measures: no consume flag, HardenItemInstance on the item,
                    // and the RemoveItem block for the length of the trigger.
                    __instance.m_consumeItem = false;
                    SharedRuneItemSetup.HardenItemInstance(item);
                    s_blockRemove = true;
                }
                else if (MagiaBookAccess.IsBookItem(item))
                {
                    __instance.m_consumeItem = false;
                }
                else if (ThrowsNoConsumeCfg != null && ThrowsNoConsumeCfg.Value)
                {
                    // The option is reached only for items that are neither runes nor books.
                    __instance.m_consumeItem = false;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/RunePermanentPatch.OnAttackTriggerPrefix#1", e); }
        }

        static void OnAttackTriggerPostfix()
        {
            // Clears unconditionally, so a non-rune attack simply resets it.
            s_blockRemove = false;
        }

        static bool RemoveItemPrefix(ItemDrop.ItemData item)
        {
            // Outside a rune attack trigger, or for non-rune items, RemoveItem runs unchanged;
            // otherwise it is skipped and a warning is logged each time.
            if (!s_blockRemove) return true;
            if (!SharedRuneItemSetup.IsMagiaRune(item)) return true;
            MagiaRunicznaPlugin.Log?.LogWarning("Zablokowano RemoveItem runy Magia Runiczna (consume).");
            return false;
        }

        static bool RemoveItemAmountPrefix(ItemDrop.ItemData item, int amount)
        {
            // Same rule as the single-argument overload; the amount is ignored.
            return RemoveItemPrefix(item);
        }

        static bool ConsumeItemPrefix(ref bool __result, object[] __args)
        {
            ItemDrop.ItemData item = FindItemArg(__args);
            if (!SharedRuneItemSetup.IsMagiaRune(item)) return true;
            // Denying consumption both skips the original and reports false to the caller.
            SharedRuneItemSetup.HardenItemInstance(item);
            __result = false;
            return false;
        }

        static bool CanConsumeItemPrefix(ref bool __result, object[] __args)
        {
            ItemDrop.ItemData item = FindItemArg(__args);
            if (!SharedRuneItemSetup.IsMagiaRune(item)) return true;
            __result = false;
            return false;
        }

        static bool UseItemPrefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item,
            bool fromInventoryGui)
        {
            // Non-rune items go to the original UseItem. For runes the method always returns
            // false, so the original never runs.
            if (item == null || !SharedRuneItemSetup.IsMagiaRune(item))
                return true;

            SharedRuneItemSetup.HardenItemInstance(item);

            try
            {
                if (__instance == null) return false;
                // Falls back to the humanoid's own inventory when none was passed.
                if (inventory == null)
                {
                    try { inventory = __instance.GetInventory(); }
                    catch (Exception e) { MagiaLog.Site("RunePermanentPatch.L167", e); inventory = null; }
                }
                if (inventory == null) return false;

                bool inInv;
                try { inInv = inventory.ContainsItem(item); }
                catch (Exception e) { MagiaLog.Site("RunePermanentPatch.L171", e); return false; }
                // A rune that is not in that inventory is ignored.
                if (!inInv) return false;

                bool isEquiped = false;
                try { isEquiped = __instance.IsItemEquiped(item); }
                catch (Exception e) { MagiaLog.Site("MagiaRuniczna/RunePermanentPatch.UseItemPrefix#1", e); }

                // Toggles the rune: an equipped one is unequipped, otherwise it is equipped. If
                // IsItemEquiped throws, the rune counts as not equipped and an equip is attempted.
                if (isEquiped)
                {
                    try { __instance.UnequipItem(item); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/RunePermanentPatch.UseItemPrefix#2", e); }
                }
                else
                {
                    try { __instance.EquipItem(item); } catch (Exception e) { MagiaLog.Site("MagiaRuniczna/RunePermanentPatch.UseItemPrefix#3", e); }
                }
            }
            catch (Exception e)
            {
                if (!s_loggedUseItemNre)
                {
                    s_loggedUseItemNre = true;
                    MagiaRunicznaPlugin.Log?.LogWarning("UseItem rune (raz): " + e.Message);
                }
            }
            return false;
        }
    }
}
