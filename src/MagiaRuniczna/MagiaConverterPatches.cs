/*
 * Hooks vanilla Container and InventoryGui methods through Harmony and changes behaviour only for
 * containers that carry a MagiaConverterPiece. Apply must run first: it sets s_current, the
 * accessor for InventoryGui's m_currentContainer, and OpenPiece and GuiPostfix do nothing until it
 * is set. Each bool prefix returns true from its catch, so an error lets the original method run.
 * GuiPostfix and Restore share s_muted to bring back the hidden window elements once another
 * container is shown. MagiaConverterPaySeqRules derives client payment sequence numbers.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// v8.05 MagiaPrzetwornik: для нашего контейнера подменяется подсказка, Interact проверяет
    /// включённость, работу и kamień ochronny, в окне InventoryGui убираются название,
    /// две кнопки и вес; вместо них показывается наша панель.
    /// </summary>
    internal static class MagiaConverterPatches
    {
        /// <summary>
        /// Counts hooked methods; Apply never resets it, so the count accumulates if Apply runs
        /// more than once.
        /// </summary>
        internal static int Applied;
        static bool s_muted;
        static AccessTools.FieldRef<InventoryGui, Container> s_current;

        /// <summary>
        /// Matches only a MagiaConverterPiece on the container's own GameObject, unlike DestroyPre,
        /// which also searches parents.
        /// </summary>
        internal static bool Ours(Container c)
        { return c != null && c.GetComponent<MagiaConverterPiece>() != null; }

        /// <summary>Przetwornik, чьё окно сейчас открыто в InventoryGui, иначе null.</summary>
        internal static MagiaConverterPiece OpenPiece()
        {
            try
            {
                var g = InventoryGui.instance;
                // Returns null whenever the inventory is hidden, even if m_currentContainer is
                // still set.
                if (g == null || s_current == null || !InventoryGui.IsVisible()) return null;
                var c = s_current(g);
                return c != null ? c.GetComponent<MagiaConverterPiece>() : null;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterPatches.OpenPiece", ex); return null; }
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                // Set before any patch because the patch methods read s_current; an exception at
                // any step leaves every later patch unapplied.
                s_current = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
                Patch(h, AccessTools.Method(typeof(Container), "GetHoverText"), nameof(HoverPrefix), true);
                Patch(h, AccessTools.Method(typeof(Container), "Interact"), nameof(InteractPrefix), true);
                Patch(h, AccessTools.Method(typeof(Container), "StackAll"), nameof(StackAllPrefix), true);
                // The three response RPCs share DeniedPrefix, which reads its arguments through
                // __args, so one method fits all three signatures.
                Patch(h, AccessTools.Method(typeof(Container), "RPC_OpenResponse"), nameof(DeniedPrefix), true);
                Patch(h, AccessTools.Method(typeof(Container), "RPC_StackResponse"), nameof(DeniedPrefix), true);
                Patch(h, AccessTools.Method(typeof(Container), "RPC_TakeAllResponse"), nameof(DeniedPrefix), true);
                var setInUse = AccessTools.Method(typeof(Container), "SetInUse");
                if (setInUse != null)
                {
                    // One prefix and postfix pair, counted once; Harmony hands the prefix's out
                    // __state value to the postfix.
                    h.Patch(setInUse,
                        prefix: new HarmonyMethod(typeof(MagiaConverterPatches), nameof(InUsePrefix)),
                        postfix: new HarmonyMethod(typeof(MagiaConverterPatches), nameof(InUsePostfix)));
                    Applied++;
                }
                var upd = AccessTools.Method(typeof(InventoryGui), "UpdateContainer");
                if (upd != null)
                {
                    h.Patch(upd, postfix: new HarmonyMethod(typeof(MagiaConverterPatches), nameof(GuiPostfix)));
                    Applied++;
                }
                // v8.05/#36: при сносе структуры выбрасываем содержимое выхода przetwornika.
                var destroyM = AccessTools.Method(typeof(WearNTear), "Destroy");
                if (destroyM != null)
                {
                    h.Patch(destroyM, prefix: new HarmonyMethod(typeof(MagiaConverterPatches), nameof(DestroyPre)));
                    Applied++;
                }
                // With every method found Applied reaches 9 (six through Patch, plus SetInUse,
                // UpdateContainer and Destroy), so this warning appears only when two or more are
                // missing.
                if (Applied < 8)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Przetwornik: łatki okna niepełne (" + Applied + " z 8);" +
                        " część tekstów gry może być widoczna.");
                }
            }
            catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogWarning("Przetwornik: łatki okna " + ex.Message); }
        }

        static void Patch(Harmony h, MethodBase m, string prefix, bool count)
        {
            // A method that isn't found is skipped without a message; only the count shows it.
            if (m == null) return;
            h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaConverterPatches), prefix));
            if (count) Applied++;
        }

        static void DestroyPre(WearNTear __instance)
        {
            try
            {
                if (__instance == null) return;
                // Finds a piece on the destroyed object or any parent, so destroying a part under
                // the piece also spills its output.
                var piece = __instance.GetComponent<MagiaConverterPiece>()
                    ?? __instance.GetComponentInParent<MagiaConverterPiece>();
                if (piece == null) return;
                MagiaConverterProcess.SpillOutput(piece);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterPatches.DestroyPre", ex); }
        }

        /// <summary>v8.05/#34: отказ сервера (второй аргумент = false) для нашего przetwornika
        /// глушится без ванильного сообщения; прочие ответы идут обычным путём.</summary>
        static bool DeniedPrefix(Container __instance, object[] __args)
        {
            try
            {
                if (!Ours(__instance)) return true;
                // Only an explicit false second argument is swallowed; a missing, non-bool or true
                // value lets the original run.
                if (__args != null && __args.Length >= 2 && __args[1] is bool && !(bool)__args[1])
                {
                    MagiaLog.Throttled("przetwornik.zajety", "Przetwornik: okno zajęte przez innego gracza (bez komunikatu)", 10f, LogLevel.Info);
                    return false;
                }
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterPatches.Denied", ex); return true; }
        }

        static bool HoverPrefix(Container __instance, ref string __result)
        {
            try
            {
                if (!Ours(__instance)) return true;
                // The fixed text fully replaces the vanilla hover text; returning false stops the
                // original from overwriting __result.
                __result = Localization.instance != null
                    ? Localization.instance.Localize("Przetwornik esencji\n[<color=yellow><b>$KEY_Use</b></color>] Otwórz")
                    : "Przetwornik esencji\n[<color=yellow><b>$KEY_Use</b></color>] Otwórz";
                return false;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterPatches.Hover", ex); return true; }
        }

        static bool InteractPrefix(Container __instance, bool hold, ref bool __result)
        {
            try
            {
                if (!Ours(__instance)) return true;
                // A hold press reports false and skips the original, so holding the key never
                // opens the window.
                if (hold) { __result = false; return false; } // E удержанием — ничего
                if (!MagiaConverter.Enabled)
                {
                    // Each refusal here and below sets the result to true but skips the original,
                    // so no window opens.
                    __result = true;
                    MagiaLog.Throttled("przetwornik.wylaczony", "Przetwornik: otwarcie odrzucone, PrzetwornikEsencjiV1 = fałsz", 30f, LogLevel.Info);
                    return false;
                }
                // While processing runs, opening is refused without logging.
                if (MagiaConverterProcess.Working(__instance.GetComponent<ZNetView>()))
                {
                    __result = true;
                    return false; // обработка идёт
                }
                // With Ward off, access is forced true and PrivateArea.CheckAccess isn't called.
                bool access = !MagiaConverter.Ward || PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false);
                if (!MagiaConverterRules.MayOpen(true, MagiaConverter.Ward, access))
                {
                    __result = true;
                    MagiaLog.Throttled("przetwornik.straznik", "Przetwornik: otwarcie odrzucone, cudzy kamień ochronny (PrzetwornikKamienOchronnyV1)", 30f, LogLevel.Info);
                    return false;
                }
                // The checks run in order: enabled, then working, then ward, so a disabled piece
                // that is also working reports only the disabled refusal.
                return true; // обычный путь: Interact → SetInUse(true) → открытие окна
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterPatches.Interact", ex); return true; }
        }

        static bool StackAllPrefix(Container __instance)
        {
            // Returns false for the converter, so vanilla StackAll never runs on it.
            try { return !Ours(__instance); } catch (Exception ex) { MagiaLog.Site("MagiaConverterPatches.StackAll", ex); return true; }
        }

        static void InUsePrefix(Container __instance, out bool __state)
        {
            __state = false;
            // Records the in-use flag before SetInUse so the postfix can tell whether it really
            // changed.
            try { if (Ours(__instance)) __state = __instance.IsInUse(); }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterPatches.InUsePrefix", ex); }
        }

        static void InUsePostfix(Container __instance, bool __state)
        {
            try
            {
                // Setting the same state again plays nothing; the sound call gets the new state,
                // true when the container became in use.
                if (!Ours(__instance) || __instance.IsInUse() == __state) return;
                MagiaConverterSound.Play(__instance.transform.position, __instance.IsInUse());
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterPatches.InUsePostfix", ex); }
        }

        static void GuiPostfix(InventoryGui __instance)
        {
            try
            {
                if (__instance == null || s_current == null) return;
                var cur = s_current(__instance);
                // Runs after every UpdateContainer, so the hiding is repeated on each call; the
                // activeSelf checks limit SetActive to real changes.
                if (Ours(cur))
                {
                    if (__instance.m_containerName != null) __instance.m_containerName.text = "";
                    if (__instance.m_takeAllButton != null && __instance.m_takeAllButton.gameObject.activeSelf)
                        __instance.m_takeAllButton.gameObject.SetActive(false);
                    if (__instance.m_stackAllButton != null && __instance.m_stackAllButton.gameObject.activeSelf)
                        __instance.m_stackAllButton.gameObject.SetActive(false);
                    if (__instance.m_containerWeight != null && __instance.m_containerWeight.gameObject.activeSelf)
                        __instance.m_containerWeight.gameObject.SetActive(false);
                    if (__instance.m_container != null && !__instance.m_container.gameObject.activeSelf)
                        __instance.m_container.gameObject.SetActive(true); // окно контейнера должно быть видно
                    // Marks that elements were hidden, so the next update for any other container,
                    // or for none, restores them once.
                    s_muted = true;
                    MagiaConverterPanel.Ensure();
                }
                else if (s_muted)
                {
                    Restore(__instance);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaConverterPatches.Gui", ex); }
        }

        static void Restore(InventoryGui g)
        {
            // Restore re-enables the two buttons and the weight display; the cleared name text is
            // left as is.
            if (g.m_takeAllButton != null) g.m_takeAllButton.gameObject.SetActive(true);
            if (g.m_stackAllButton != null) g.m_stackAllButton.gameObject.SetActive(true);
            if (g.m_containerWeight != null) g.m_containerWeight.gameObject.SetActive(true);
            s_muted = false;
        }
    }

    /// <summary>
    /// Client-side payment sequence numbering for the converter, self-tested against
    /// MagiaConverterCyclePayRules.AcceptPay_NEW.
    /// </summary>
    internal static class MagiaConverterPaySeqRules
    {
        /// <summary>v8.06: следующий seq оплаты на клиенте: не меньше последнего из ZDO, не отрицательный, +1.</summary>
        internal static long NextPaySeq(ref long clientSeq, long zdoLast)
        {
            // Raising clientSeq to zdoLast first and then clamping at 0 makes the result exceed
            // both; e.g. clientSeq 0 with zdoLast 10 gives 11, 12 with 10 gives 13, and -5 with -3
            // gives 1.
            if (clientSeq < zdoLast) clientSeq = zdoLast;
            if (clientSeq < 0) clientSeq = 0;
            // The increment is stored back through ref, so the caller's counter continues from the
            // returned value.
            return ++clientSeq;
        }

        internal static bool SelfTest(out string detail)
        {
            detail = "";
            // Both seq and realSeq become 1.
            long realSeq = 0; long seq = realSeq = realSeq + 1;
            int err;
            // Expects sequence 1 to be refused when the last stored value is 10.
            if (MagiaConverterCyclePayRules.AcceptPay_NEW(5, 5, 1, seq, 10L, out err)) { detail = "FAIL-old expect reject seq1 last10"; return false; }
            realSeq = 0; long n = NextPaySeq(ref realSeq, 10L);
            if (n != 11L || realSeq != 11L) { detail = "PASS-new expect 11 got n=" + n + " seq=" + realSeq; return false; }
            // Sequence 11 must be accepted, with err set to 1.
            if (!MagiaConverterCyclePayRules.AcceptPay_NEW(5, 5, 1, n, 10L, out err) || err != 1) { detail = "PASS-new accept seq11"; return false; }
            // The stored counter 11 matches zdoLast 11, so the next value is 12.
            long m = NextPaySeq(ref realSeq, 11L); if (m != 12L) { detail = "second seq 12 got " + m; return false; }
            detail = "ok806 pay-seq FAIL-old reject1 PASS-new seq11 accept+1"; return true;
        }
    }
}
