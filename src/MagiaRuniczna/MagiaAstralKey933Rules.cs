using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Klawisz wzroku - czyste reguly P / P + Mannaz. P wlacza wzrok bez runy z ustalonym
    /// kosztem 0,8 Y/s; Mannaz w reku placi kosztem runy, reszta klawiszem 0,8, cap 20.
    /// W trybie budowania z Gizmo P jest zajete - bez reakcji. Klawisz nie konczy sie
    /// czasem - konczy sie zasob, smierc, wylogowanie lub scena.
    /// </summary>
    internal static class MagiaAstralKey933Rules
    {
        /// <summary>
        /// These strings are config keys; renaming them orphans values that players already saved.
        /// </summary>
        internal const string KeyKey = "WzrokAstralnyKlawiszV2";
        internal const string KeyCostKey = "WzrokAstralnyKlawiszObciazenieV1";
        internal const float KeyCostDefault = 0.8f;
        internal const float KeyCostMax = 20f;
        // Bazowy koszt osobno dla wzroku z runy i dla wzroku z klawisza P.
        internal const string BaseCostKeyV3 = "WzrokAstralnyObciazenieV3";
        internal const string KeyCostKeyV3 = "WzrokAstralnyKlawiszObciazenieV3";
        internal const float BaseCostDefaultV3 = 0.5f;

        /// <summary>
        /// Wcisniecie P: bez nowego przejscia, przy blokadzie wejscia lub konflikcie z Gizmo
        /// nic; wlaczony wzrok gasnie, wylaczony wlacza sie z klawisza.
        /// </summary>
        internal static void OnKey(ref bool rune, ref bool key, bool edge, bool blocked, bool placeConflict)
        {
            // Only a fresh press counts; holding the key, blocked input (chat, menu) or a Gizmo
            // conflict leaves both flags unchanged.
            if (!edge || blocked || placeConflict) return;
            // Any active sight, whether from the rune or the key, is turned off by P rather than
            // switched to the other source.
            if (rune || key) // P gasi takze wzrok wlaczony krotkim E
            {
                rune = false;
                key = false;
                return;
            }
            key = true;
        }

        /// <summary>
        /// Zdarzenie krotkiego E: gdy P bylo wlaczone - E gasi wzrok.
        /// </summary>
        internal static void OnRuneToggle(ref bool rune, ref bool key, bool toggled)
        {
            // A rune toggle turns off sight only while the key latch is set; without it, the rune
            // flag is left for the caller to handle.
            if (toggled && key)
            {
                rune = false;
                key = false;
            }
        }

        internal static bool KeyStop(bool dead, bool noPlayer, bool noScene)
        {
            return dead || noPlayer || noScene;
        }

        /// <summary>Brak przeplywu po oplacie gasi wzrok.</summary>
        internal static void AfterPay(ref bool rune, ref bool key, bool exhausted)
        {
            // Both sources are cleared together, so sight never survives an exhausted payment
            // through the other flag.
            if (!exhausted) return;
            rune = false;
            key = false;
        }

        /// <summary>
        /// Bazowy koszt wzroku (Y/s): z Mannaz w reku koszt runy, inaczej koszt klawisza.
        /// Wartosci lezace poza dopuszczalnym zakresem kasuja sie do domyslnej.
        /// </summary>
        internal static float BaseRate(bool mannazInHand, float runeCost, float keyCost, float runeDefault)
        {
            // Without Mannaz the key cost is cleaned; the rune cost passes through unchanged, and
            // runeDefault is not used here.
            if (!mannazInHand) return Clean(keyCost, KeyCostDefault);
            return runeCost;
        }

        private static float Clean(float v, float d)
        {
            // NaN, infinity and negatives fall back to the default; large values are capped, e.g.
            // 99 becomes 20.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) return d;
            return Math.Min(v, KeyCostMax);
        }

        /// <summary>Konflikt klawisza z trybem stawiania - P nalezy wtedy do Gizmo.</summary>
        internal static bool PlaceConflict(bool placeMode, bool gizmoLoaded, bool keyIsP)
        {
            // All three must hold; P outside build mode, or with Gizmo absent, still toggles
            // sight.
            return placeMode && gizmoLoaded && keyIsP;
        }

        internal static bool SelfTest(out string why)
        {
            why = "ok";
            // P wlacza (zatrzask).
            bool r = false, k = false;
            // The tests share r and k in sequence, so each step depends on the state left by the
            // previous one.
            OnKey(ref r, ref k, true, false, false);
            if (r || !k) { why = "P włącza (zatrzask klawisza)"; return false; }
            // P wylacza.
            OnKey(ref r, ref k, true, false, false);
            if (r || k) { why = "P wyłącza"; return false; }
            // Blokady wejscia i Gizmo.
            OnKey(ref r, ref k, true, true, false);
            if (k) { why = "zablokowane wejście (czat, menu) nie przełącza"; return false; }
            OnKey(ref r, ref k, true, false, true);
            if (k) { why = "budowanie z Gizmo: P zostaje dla Gizmo"; return false; }
            OnKey(ref r, ref k, false, false, false);
            if (r || k) { why = "bez klawisza bez zmian"; return false; }
            // P gasi wzrok wlaczony krotkim E.
            r = true; k = false; OnKey(ref r, ref k, true, false, false);
            if (r || k) { why = "P gasi wzrok włączony krótkim E"; return false; }
            // Krotkie E.
            r = true; k = false; OnRuneToggle(ref r, ref k, true);
            if (!r || k) { why = "bez P krótkie E działa jak w 932"; return false; }
            r = true; k = true; OnRuneToggle(ref r, ref k, true);
            if (r || k) { why = "krótkie E gasi wzrok z P"; return false; }
            r = true; k = false; OnRuneToggle(ref r, ref k, false);
            if (!r) { why = "bez zdarzenia stan runy bez zmian"; return false; }
            // Smierc / wylogowanie / scena.
            if (KeyStop(false, false, false) || !KeyStop(true, false, false)
                || !KeyStop(false, true, false) || !KeyStop(false, false, true))
            {
                why = "śmierć / wylogowanie / scena";
                return false;
            }
            // Przeplyw: oplacone zostaje, brak przeplywu gasi oba.
            r = true; k = true; AfterPay(ref r, ref k, false);
            if (!r || !k) { why = "opłacone – bez zmian"; return false; }
            AfterPay(ref r, ref k, true);
            if (r || k) { why = "brak przepływu gasi oba"; return false; }
            // Koszt: Mannaz = koszt runy z cfg / klawisz 0,8, ujemny i smieci - domyslna.
            if (BaseRate(true, 0.5f, KeyCostDefault, 0.5f) != 0.5f
                || BaseRate(true, 0.7f, KeyCostDefault, 0.5f) != 0.7f
                || BaseRate(false, 0.5f, KeyCostDefault, 0.5f) != KeyCostDefault
                || BaseRate(false, 0.5f, float.NaN, 0.5f) != KeyCostDefault
                || BaseRate(false, 0.5f, 99f, 0.5f) != KeyCostMax) { why = "koszt: Mannaz = koszt runy z cfg (932) / klawisz 0,8"; return false; }
            // Budowanie: konflikt tylko z P i z Gizmo.
            if (!PlaceConflict(true, true, true) || PlaceConflict(false, true, true)
                || PlaceConflict(true, false, true) || PlaceConflict(true, true, false)) { why = "konflikt Gizmo"; return false; }
            // Oplata z zapasu uwzglednia wlasne obciazenie.
            MannazVisionRules.Pay drain = MannazVisionRules.ResolvePay(
                true, false, 0.2f, 0f, KeyCostDefault, 1.5f, true);
            if (!drain.Exhausted || drain.Show) { why = "0,2 Y/s wolnego przy koszcie 0,8 – gaśnie"; return false; }
            // Here the sight's own current load (0.8) is counted back into the reserve, so an
            // already running sight can keep paying its own rate.
            drain = MannazVisionRules.ResolvePay(
                true, false, 0f, KeyCostDefault, KeyCostDefault, 1.5f, true);
            if (drain.Exhausted || !drain.Show || drain.Rate != KeyCostDefault)
                { why = "własne obciążenie liczy się do zapasu"; return false; }
            return true;
        }
    }
}
