/*
 * Builds the text and values for the Bifrost pedestal panel: labels, the jump cost, the stock and
 * inventory counts, the circle limit, the remaining time as mm:ss, the essence bar fraction and
 * the circle distance. Negative inputs are clamped rather than rejected. Unbinding uses two
 * clicks: ClickUnbind reports the armed state, ArmConfirm and ConfirmArmed track the three-second
 * window, and UnbindLabel picks the button text. SelfTest checks the formats with sample numbers
 * and reports the first mismatch in why.
 */
using System;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>
    /// 914: czytelny panel bez skali kciuka — koszt skoku w esencjach (cyfry), zapas mm:ss, kręgi,
    /// przejście i podpowiedzi oddzielnie, pasek esencji jako kreski, caps standardu Jotunn.
    /// Czysta logika, bez Unity — bramka ctest przez fasady rules.
    /// </summary>
    internal static class MagiaBifrostAudit914Rules
    {
        /// <summary>
        /// Panel width, named "WindowThin 540" in SelfTest's success text.
        /// </summary>
        internal const float PanelWidth = 540f;
        internal const float TitleHeight = 40f;
        internal const float BarHeight = 16f;
        /// <summary>
        /// Length of the unbind confirmation window, added to the current time by ArmConfirm.
        /// </summary>
        internal const float ConfirmSec = 3f;

        internal const float ButtonPrimaryH = 45f;
        internal const float ButtonRowH = 38f;

        internal const string Title = "Piedestał Bifrostu";
        internal const string MapLabel = "Mapa celu";
        internal const string Fill1 = "+1";
        internal const string Fill10 = "+10";
        internal const string FillAll = "Wszystko";
        internal const string ChargeHead = "Doładowanie esencji";
        internal const string InsertHeart = "Włóż serce";
        internal const string Unbind = "Odłącz od kręgu";
        internal const string UnbindConfirm = "Potwierdź odłączenie";
        internal const string UnbindHint = "Drugi klik odłącza od kręgu";
        internal const string Bind = "Powiąż z kręgiem w zasięgu";
        internal const string CloseHint = "Esc zamyka";

        internal const string EssenceEmptyTip = "Brak esencji w ekwipunku";
        internal const string PassageClosed = "zamknięte";
        internal const string LinkedValue = "połączony";
        internal const string UnlinkedValue = "brak w zasięgu";

        internal static string JumpCostText(int cost)
        {
            // Any negative cost is shown as unknown. Zero is a valid cost and gives "Skok: 0
            // esencji".
            if (cost < 0) return "Skok: koszt nieustalony";
            return "Skok: " + cost + " esencji";
        }

        internal static string StockText(int have, int max)
        {
            // Negative counts become 0 instead of showing a minus. Example: (-1, 200) gives "0 /
            // 200". have is not capped at max, so (250, 200) gives "250 / 200".
            if (have < 0) have = 0;
            if (max < 0) max = 0;
            return have + " / " + max;
        }

        internal static string InventoryText(int have)
        {
            if (have < 0) have = 0;
            return "w ekwipunku: " + have;
        }

        internal const string LimitLabel = "Limit kręgów";

        /// <summary>Ile kręgów połączonych (nie skoków, nie odległość do piedestału).</summary>
        internal static string LimitText(int have, int limit)
        {
            if (have < 0) have = 0;
            // The limit is raised to at least 1, so the text never shows "/ 0". Example: (1, 3)
            // gives "1 / 3".
            if (limit < 1) limit = 1;
            return have + " / " + limit;
        }

        internal static string RemainMmSs(int seconds)
        {
            // Negative time shows as "00:00". Minutes are not wrapped into hours. Example: 134 s
            // gives 2 minutes and 14 seconds, so "02:14". 6000 s gives "100:00".
            if (seconds < 0) seconds = 0;
            int m = seconds / 60;
            int s = seconds % 60;
            string ms = m < 10 ? "0" + m : m.ToString();
            string ss = s < 10 ? "0" + s : s.ToString();
            return ms + ":" + ss;
        }

        internal static string PassageValue(bool open, int remainSec)
        {
            if (!open) return PassageClosed;
            // Zapas mm:ss pokazany tylko raz (wiersz Zapas) — tutaj tylko stan przejścia.
            return "otwarte";
        }

        internal static bool EssenceRowEnabled(int inInventory)
        {
            return inInventory > 0;
        }

        internal static bool ConfirmArmed(float now, float until)
        {
            // until ≤ 0 means never armed. The window is open strictly before until. Example: (2,
            // 4) gives true, while (5, 4) and (1, 0) give false.
            return until > 0f && now < until;
        }

        internal static float ArmConfirm(float now)
        {
            // Example: armed at 1 s, it stays armed until 4 s.
            return now + ConfirmSec;
        }

        /// <summary>Pierwszy klik: true = uzbrój (nie zdejmuj). Drugi klik (uzbrojony): usuń i zwróć true.</summary>
        internal static bool ClickUnbind(bool armed, out bool shouldUnbind,
            out bool nowArmed)
        {
            // Second click while armed: unbind now and disarm, so a third click arms again instead
            // of unbinding twice.
            if (armed)
            {
                shouldUnbind = true;
                nowArmed = false;
                return true;
            }
            // First click only arms. The caller must keep nowArmed and, presumably, the ArmConfirm
            // deadline to recognise the second click.
            shouldUnbind = false;
            nowArmed = true;
            return false;
        }

        internal static string UnbindLabel(bool armed)
        {
            return armed ? UnbindConfirm : Unbind;
        }

        internal static float Frac(int have, int max)
        {
            // Zero or negative max and zero or negative have give an empty bar, which also avoids
            // dividing by zero.
            if (max <= 0) return 0f;
            if (have <= 0) return 0f;
            float f = (float)have / (float)max;
            if (f < 0f) return 0f;
            // Clamped so an overfull stock draws a full bar. Example: 200/100 gives 1, and 142/200
            // gives 0.71.
            if (f > 1f) return 1f;
            return f;
        }

        internal static string CircleValue(bool linked, bool havePos, float dist)
        {
            if (!linked) return UnlinkedValue;
            // Without a known position, or with a negative distance, only "połączony" is shown.
            if (!havePos || dist < 0f)
            {
                return LinkedValue;
            }
            // Formats with one decimal using the invariant culture, then swaps the dot for a
            // Polish decimal comma. Example: 4.2 gives "połączony  ·  4,2 m".
            string d = dist.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
            return LinkedValue + "  ·  " + d + " m";
        }

        internal static bool SelfTest(out string why)
        {
            why = "";
            if (JumpCostText(5) != "Skok: 5 esencji") { why = "koszt skoku"; return false; }
            if (JumpCostText(0) != "Skok: 0 esencji") { why = "koszt 0"; return false; }
            if (StockText(87, 100) != "87 / 100" || StockText(-1, 200) != "0 / 200") { why = "zapas"; return false; }
            if (InventoryText(14) != "w ekwipunku: 14") { why = "ekwipunek"; return false; }
            // The limit label must not mention jumps ("skok" in any case), since the limit counts
            // circles.
            if (LimitLabel.IndexOf("skok", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                why = "etykieta limitu to kręgi, nie skoki";
                return false;
            }
            if (LimitText(1, 3) != "1 / 3") { why = "wartość limitu kręgów"; return false; }
            if (Math.Abs(Frac(142, 200) - 0.71f) > 0.005f)
            {
                why = "142/200 musi być ~71% paska esencji";
                return false;
            }
            if (RemainMmSs(134) != "02:14" || RemainMmSs(5) != "00:05" || RemainMmSs(-3) != "00:00")
            {
                why = "mm:ss";
                return false;
            }
            if (PassageValue(false, 0) != PassageClosed || PassageValue(true, 10) != "otwarte")
            {
                why = "przejście";
                return false;
            }
            if (EssenceRowEnabled(0) || !EssenceRowEnabled(1)) { why = "esencja 0 wyłącza rząd"; return false; }
            if (ConfirmArmed(1f, 0f) || !ConfirmArmed(2f, 4f) || ConfirmArmed(5f, 4f)) { why = "potwierdzenie czas"; return false; }
            if (Math.Abs(ArmConfirm(1f) - 4f) > 0.00001f) { why = "arm +3 s"; return false; }
            bool su, na;
            // Checks both halves of the two-click unbind: the first click arms without unbinding,
            // and the second unbinds and disarms.
            if (ClickUnbind(false, out su, out na) || su || !na) { why = "pierwszy klik tylko uzbraja"; return false; }
            if (!ClickUnbind(true, out su, out na) || !su || na) { why = "drugi klik odłącza"; return false; }
            if (UnbindLabel(false) != Unbind || UnbindLabel(true) != UnbindConfirm) { why = "etykieta odłącz"; return false; }
            if (Math.Abs(Frac(50, 100) - 0.5f) > 0.00001f || Frac(0, 100) != 0f || Frac(200, 100) != 1f) { why = "frac paska"; return false; }
            if (CircleValue(false, false, 4f) != UnlinkedValue) { why = "krąg brak"; return false; }
            if (CircleValue(true, true, 4.2f).IndexOf("4,2", StringComparison.Ordinal) < 0)
            {
                why = "krąg odległość";
                return false;
            }
            why = "914 panel: WindowThin 540, koszt skoku, mm:ss, potwierdzenie 2. klik, limit kręgów, pasek, tooltip 0 esencji";
            return true;
        }
    }
}
