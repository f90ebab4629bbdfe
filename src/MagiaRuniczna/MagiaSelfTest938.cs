/*
 * Checks source text passed in as strings (from the table, panel, payment, bridge-closing and
 * essence code) against fixed expectations about centre-screen messages, payment branch order and
 * bridge settlement, and also runs MagiaPassage938Rules.SelfTest. Each check goes through the
 * local T lambda, which counts it and, on failure, appends a labelled FAIL entry without stopping,
 * so one run reports every failing check. All inputs pass through N before any search, so
 * positions and matches are measured on LF text.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaSelfTest938
    {
        /// <summary>
        /// Null becomes an empty string, so Contains and IndexOf never throw and the positive
        /// checks simply fail; CRLF becomes LF, so results do not depend on the line endings the
        /// text was saved with.
        /// </summary>
        private static string N(string s)
        {
            return (s ?? "").Replace("\r\n", "\n");
        }

        internal static bool Run(string closeSrc, string paySrc, string panelSrc, string tableSrc, string essSrc,
            out string detail, out int checks)
        {
            var c = 0;
            var bad = 0;
            var sb = new System.Text.StringBuilder();
            Action<bool, string> T = delegate(bool ok, string k)
            {
                c++;
                if (!ok) { bad++; sb.Append("FAIL ").Append(k).Append("; "); }
            };

            closeSrc = N(closeSrc);
            paySrc = N(paySrc);
            panelSrc = N(panelSrc);
            tableSrc = N(tableSrc);
            essSrc = N(essSrc);

            string rd;
            // C# evaluates arguments left to right, so SelfTest(out rd) runs before the label is
            // built and the label already carries the reason it set.
            T(MagiaPassage938Rules.SelfTest(out rd), "reguły: " + rd);

            T(tableSrc.Contains("me.Message(MessageHud.MessageType.Center, (ok > 0 ? \"Stół Norn: \" : \"Stół Norn odmawia: \") + msg)"),
                "R6: RPC_CastReply pokazuje komunikat raz");
            var oi = panelSrc.IndexOf("internal static void OnReply(", StringComparison.Ordinal);
            // Both searches start at OnReply. The check passes when no centre message follows it,
            // or when the first one lies beyond SaveCursor. For example, OnReply at 100,
            // SaveCursor at 400 and a centre message at 500 passes; a centre message at 250 fails.
            var om = oi < 0 ? -1 : panelSrc.IndexOf("MessageHud.MessageType.Center", oi, StringComparison.Ordinal);
            var osave = oi < 0 ? -1 : panelSrc.IndexOf("void SaveCursor(", oi, StringComparison.Ordinal);
            T(oi >= 0 && panelSrc.Contains("s_msg = (ok ? \"\" : \"Odmowa: \")") && (om < 0 || (osave >= 0 && om > osave)),
                "R6: OnReply bez drugiego komunikatu na środku");

            var r = paySrc.IndexOf("if (kind == MagiaBifrostPiece.Pay937Reject)", StringComparison.Ordinal);
            var pr = paySrc.IndexOf("if (kind == MagiaBifrostPiece.Pay937Ring)", StringComparison.Ordinal);
            T(r >= 0 && pr > r, "R7: gałąź Pay937Reject");
            var okAt = r >= 0 ? paySrc.IndexOf("PaySenderOk937(sender, ring)", r, StringComparison.Ordinal) : -1;
            var refAt = r >= 0 ? paySrc.IndexOf("RefundRingLocal937", r, StringComparison.Ordinal) : -1;
            var msgAt = r >= 0 ? paySrc.IndexOf("RefusedMessage", r, StringComparison.Ordinal) : -1;
            // A missing refund or refusal call gives -1, which fails okAt < refAt or okAt < msgAt
            // because okAt is at least 0 here; the Ring test only applies when that branch exists.
            T(okAt >= 0 && (pr < 0 || okAt < pr) && okAt < refAt && okAt < msgAt, "R7: PaySenderOk937 przed zwrotem i komunikatem odmowy");

            T(closeSrc.Contains("Pay939Deliver = 4") &&
                closeSrc.Contains("Settle937(") && closeSrc.Contains("SettleBridge938("), "most: wypłata z Settle937 (0.40.939: Pay939Deliver zamiast Pay937Near)");
            T(closeSrc.Contains("true, \"zgaszony most\"") ||
                closeSrc.Contains("Settle937(z, pass, budget, true, \"zgaszony most\", true)"), "most: flaga bridge przy zgaszeniu");

            T(paySrc.Contains("SettleBridge938") && paySrc.Contains("SendPay939") && paySrc.Contains("DropEssenceAt"),
                "właściciel: RPC z identyfikatorem albo zrzut przy Bifroście");
            T(paySrc.Contains("Pay939Deliver") && paySrc.Contains("MagiaPay939Rules.SeenHas(") && paySrc.Contains("ClampPay("),
                "odbiorca: idempotencja i limit księgi");
            T(essSrc.Contains("GrantRedirected938"), "GrantRedirected938 (bez zawyżania lokalnego wkładu)");
            T(paySrc.Contains("MagiaPassage938Rules.NearRange") && closeSrc.Contains("bool bridge"),
                "zasięg 64 m, flaga mostu");

            checks = c;
            detail = bad == 0 ? "OK" : sb.ToString();
            return bad == 0;
        }
    }
}
