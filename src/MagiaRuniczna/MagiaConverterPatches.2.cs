/*
 * Harmony patches that change Container and InventoryGui behaviour only for containers carrying a
 * MagiaConverterPiece. Every patch checks Ours first and lets other containers run the original
 * method. Apply resolves the private current-container field, which OpenPiece and GuiPostfix read,
 * then installs the patches and counts them against 8. GuiPostfix hides the game's container
 * title, buttons and weight and ensures the panel exists. The s_muted flag records that, so
 * Restore runs when a different container is shown. Exceptions inside the patches are logged, and
 * the prefixes then fall back to the original behaviour.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Łatki pojemnika przetwornika: własna podpowiedź, bramy otwarcia, brak
    // „Zbierz”, dźwięk przy zmianie użycia oraz ukrycie tytułu, przycisków
    // i wagi w oknie ekwipunku.
    internal static class MagiaConverterPatches
    {
        /// <summary>
        /// Stays null until Apply succeeds; until then OpenPiece returns null and GuiPostfix does
        /// nothing.
        /// </summary>
        private static AccessTools.FieldRef<InventoryGui, Container> s_current;
        /// <summary>
        /// Set while the game's container widgets are hidden for the converter, so Restore runs
        /// once for the next ordinary container.
        /// </summary>
        private static bool s_muted;
        /// <summary>
        /// Number of installed patches, counted once for each method patched; Apply compares it
        /// with 8.
        /// </summary>
        internal static int Applied;

        // Przetwornik poznajemy po komponencie, nie po nazwie.
        internal static bool Ours(Container c)
            => c != null && c.GetComponent<MagiaConverterPiece>() != null;

        // Przetwornik, którego pojemnik jest teraz otwarty w oknie ekwipunku, albo null.
        internal static MagiaConverterPiece OpenPiece()
        {
            try
            {
                var inv = InventoryGui.instance;
                // Returns null whenever the inventory is hidden, even if the field still holds a
                // container.
                if (inv == null || s_current == null || !InventoryGui.IsVisible()) return null;
                var c = s_current.Invoke(inv);
                return c != null ? c.GetComponent<MagiaConverterPiece>() : null;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaConverterPatches.OpenPiece", e);
                return null;
            }
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                // Any exception here, from the field lookup or a patch, skips the remaining
                // patches and is logged as a single warning.
                s_current = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
                Patch(h, AccessTools.Method(typeof(Container), "GetHoverText"), "HoverPrefix", true);
                Patch(h, AccessTools.Method(typeof(Container), "Interact"), "InteractPrefix", true);
                Patch(h, AccessTools.Method(typeof(Container), "StackAll"), "StackAllPrefix", true);
                Patch(h, AccessTools.Method(typeof(Container), "RPC_OpenResponse"), "DeniedPrefix", true);
                Patch(h, AccessTools.Method(typeof(Container), "RPC_StackResponse"), "DeniedPrefix", true);
                Patch(h, AccessTools.Method(typeof(Container), "RPC_TakeAllResponse"), "DeniedPrefix", true);
                // Prefiks zapamiętuje stan użycia, postfiks porównuje go i gra dźwięk przy zmianie.
                var set = AccessTools.Method(typeof(Container), "SetInUse");
                if (set != null)
                {
                    // SetInUse gets a prefix and a postfix but counts as one patched method.
                    h.Patch(set, prefix: new HarmonyMethod(typeof(MagiaConverterPatches), nameof(InUsePrefix)),
                        postfix: new HarmonyMethod(typeof(MagiaConverterPatches), nameof(InUsePostfix)));
                    Applied++;
                }
                var ug = AccessTools.Method(typeof(InventoryGui), "UpdateContainer");
                if (ug != null)
                {
                    h.Patch(ug, postfix: new HarmonyMethod(typeof(MagiaConverterPatches), nameof(GuiPostfix)));
                    Applied++;
                }
                // Eight is the six prefix methods plus SetInUse plus UpdateContainer.
                if (Applied < 8)
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "Przetwornik: łatki okna niepełne (" + Applied + " z 8); część tekstów gry może być widoczna.");
            }
            catch (Exception e)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Przetwornik: łatki okna " + e.Message);
            }
        }

        private static void Patch(Harmony h, MethodBase m, string prefix, bool count)
        {
            // A method that cannot be found is skipped and not counted, which produces the
            // shortfall warning.
            if (m == null) return;
            h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaConverterPatches), prefix));
            if (count) Applied++;
        }

        // „Otwórz” zamiast „Weź wszystko”; bez podpowiedzi gracz nie dowie się, jak wejść.
        private static bool HoverPrefix(Container __instance, ref string __result)
        {
            try
            {
                if (!Ours(__instance)) return true;
                // Returning false skips the original, so this text replaces the game's hover text;
                // it is localized when a Localization instance exists and used raw otherwise.
                __result = Localization.instance != null
                    ? Localization.instance.Localize("Przetwornik esencji\n[<color=yellow><b>$KEY_Use</b></color>] Otwórz")
                    : "Przetwornik esencji\n[<color=yellow><b>$KEY_Use</b></color>] Otwórz";
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPatches.Hover", e); return true; }
        }

        // Trzy bramy otwarcia: wyłączony przetwornik, trwające przetwarzanie,
        // cudzy kamień ochronny.
        private static bool InteractPrefix(Container __instance, bool hold, ref bool __result)
        {
            try
            {
                if (!Ours(__instance)) return true;
                // Hold interactions are refused and report false, so holding the use key does
                // nothing on the converter.
                if (hold) { __result = false; return false; }
                if (!MagiaConverter.Enabled)
                {
                    // Odmowa trafia do logu, żeby było widać, że to konfiguracja.
                    __result = true;
                    MagiaLog.Throttled("przetwornik.wylaczony",
                        "Przetwornik: otwarcie odrzucone, PrzetwornikEsencjiV1 = fałsz",
                        30f, BepInEx.Logging.LogLevel.Info);
                    return false;
                }
                // W trakcie przetwarzania okno się nie otwiera.
                if (MagiaConverterProcess.Working(__instance.GetComponent<ZNetView>()))
                {
                    __result = true;
                    return false;
                }
                // The ward check runs only when the ward option is on; otherwise access counts as
                // granted.
                bool can = !MagiaConverter.Ward
                    || PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false);
                if (!MagiaConverterRules.MayOpen(true, MagiaConverter.Ward, can))
                {
                    __result = true;
                    MagiaLog.Throttled("przetwornik.straznik",
                        "Przetwornik: otwarcie odrzucone, cudzy kamień ochronny (PrzetwornikKamienOchronnyV1)",
                        30f, BepInEx.Logging.LogLevel.Info);
                    return false;
                }
                // All gates passed, so the original Interact runs and opens the container.
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaConverterPatches.Interact", e);
                return true;
            }
        }

        private static bool StackAllPrefix(Container __instance)
        {
            // Skips the game's stack-all for the converter and runs it for every other container.
            try { return !Ours(__instance); }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPatches.StackAll", e); return true; }
        }

        // Odmowa (fałsz w drugim argumencie) nie pokazuje komunikatu gry, tylko trafia do logu.
        private static bool DeniedPrefix(Container __instance, object[] __args)
        {
            try
            {
                if (!Ours(__instance)) return true;
                // Only a boolean false in the second argument counts as a refusal; the length
                // check keeps shorter signatures from throwing.
                if (__args != null && __args.Length >= 2 && __args[1] is bool ok && !ok)
                {
                    MagiaLog.Throttled("przetwornik.zajety",
                        "Przetwornik: okno zajęte przez innego gracza (bez komunikatu)",
                        10f, BepInEx.Logging.LogLevel.Info);
                    // Skipping the original suppresses the game's own refusal message.
                    return false;
                }
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPatches.Denied", e); return true; }
        }

        // Dźwięk otwarcia i zamknięcia przy zmianie stanu użycia pojemnika.
        private static void InUsePrefix(Container __instance, out bool __state)
        {
            // Harmony hands __state from prefix to postfix; it stays false for other containers.
            __state = false;
            try
            {
                if (Ours(__instance)) __state = __instance.IsInUse();
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPatches.InUsePrefix", e); }
        }

        private static void InUsePostfix(Container __instance, bool __state)
        {
            try
            {
                // Plays only when the in-use state actually changed. Example: closed to open makes
                // IsInUse true, so Play gets the position and true.
                if (!Ours(__instance) || __instance.IsInUse() == __state) return;
                MagiaConverterSound.Play(__instance.transform.position, __instance.IsInUse());
            }
            catch (Exception e) { MagiaLog.Site("MagiaConverterPatches.InUsePostfix", e); }
        }

        // Przy otwartym przetworniku ukrywa tytuł, przyciski i wagę pojemnika
        // i pokazuje własny panel; przy innym pojemniku przywraca przyciski i wagę.
        private static void GuiPostfix(InventoryGui __instance)
        {
            try
            {
                if (__instance == null || s_current == null) return;
                var c = s_current.Invoke(__instance);
                if (Ours(c))
                {
                    // The title is blanked on every update, and each widget is deactivated only
                    // while it is active.
                    if (__instance.m_containerName != null) __instance.m_containerName.text = "";
                    if (__instance.m_takeAllButton != null && __instance.m_takeAllButton.gameObject.activeSelf)
                        __instance.m_takeAllButton.gameObject.SetActive(false);
                    if (__instance.m_stackAllButton != null && __instance.m_stackAllButton.gameObject.activeSelf)
                        __instance.m_stackAllButton.gameObject.SetActive(false);
                    if (__instance.m_containerWeight != null && __instance.m_containerWeight.gameObject.activeSelf)
                        __instance.m_containerWeight.gameObject.SetActive(false);
                    s_muted = true;
                    // The panel is created only after a converter has appeared in the inventory
                    // window.
                    MagiaConverterPanel.Ensure();
                }
                else if (s_muted) Restore(__instance);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaConverterPatches.Gui", e);
            }
        }

        /// <summary>
        /// Reactivates the take-all, stack-all and weight widgets regardless of their state; the
        /// title text is not touched here.
        /// </summary>
        private static void Restore(InventoryGui g)
        {
            if (g.m_takeAllButton != null) g.m_takeAllButton.gameObject.SetActive(true);
            if (g.m_stackAllButton != null) g.m_stackAllButton.gameObject.SetActive(true);
            if (g.m_containerWeight != null) g.m_containerWeight.gameObject.SetActive(true);
            s_muted = false;
        }
    }
}
