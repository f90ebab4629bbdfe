/*
 * Holds back this mod's piece-unlock messages while the game refreshes a player's known recipes,
 * then shows them again once that refresh ends. UpdPre and UpdFin wrap UpdateKnownRecipesList and
 * track its nesting depth. AddPre marks, for one AddKnownPiece call at a time, whether the piece
 * belongs to this mod. QueuePre intercepts only "$msg_newpiece" messages while both conditions
 * hold. When the outermost refresh ends, Flush either re-queues each held message or queues one
 * summary built from the first. Ownership decisions are cached per prefab name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>0.39.951 — zbiorczy komunikat o odkryciu receptur. V1.
    /// Znajomość przepisów ZOSTAJE. Patch:
    /// • Player.UpdateKnownRecipesList (prefix+finalizer) — w trakcie pętli odkryć
    ///   komunikaty zbieramy; po zakończeniu (nawet wyjątek) flush;
    /// • Player.AddKnownPiece (prefix+finalizer) — na czas dodawania zaznacza,
    ///   czy piece jest nasz;
    /// • MessageHud.QueueUnlockMsg — nasz ($msg_newpiece) w trakcie skanu
    ///   przechwycony prefiksem (false) do listy; flush: bez podsumowania →
    ///   pojedynczo jak w grze; inaczej → JEDEN zbiorczy komunikat z pierwszą nazwą.</summary>
    internal static class MagiaOdblokowania951
    {
        /// <summary>
        /// Depth of nested UpdateKnownRecipesList calls on this thread; held messages are cleared
        /// on the outermost entry and flushed only when the depth returns to zero.
        /// </summary>
        [ThreadStatic] private static int s_depth;
        /// <summary>
        /// True only between AddPre and AddFin of an AddKnownPiece call for a piece judged ours, so
        /// unlock messages queued at other times pass through.
        /// </summary>
        [ThreadStatic] private static bool s_ours;
        /// <summary>
        /// Icon and description of each intercepted message in queue order; Flush takes entry 0 as
        /// the summary's icon and name.
        /// </summary>
        private static readonly List<KeyValuePair<Sprite, string>> s_held =
            new List<KeyValuePair<Sprite, string>>();
        /// <summary>
        /// Ownership result per prefab name; nothing in this class removes entries, so the first
        /// decision for a name is reused from then on.
        /// </summary>
        private static readonly Dictionary<string, bool> s_isOurs =
            new Dictionary<string, bool>();

        /// <summary>
        /// All three game methods must resolve; if any is missing, none is patched, so the
        /// interception is never half-installed.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            if (h == null) return;
            MethodInfo upd = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
            MethodInfo add = AccessTools.Method(typeof(Player), "AddKnownPiece");
            MethodInfo queue = AccessTools.Method(typeof(MessageHud), "QueueUnlockMsg");
            if (upd == null || add == null || queue == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning(
                    "Odblokowania 951: brak metod gry – zbiorczy komunikat wyłączony");
                return;
            }
            h.Patch(upd,
                prefix: new HarmonyMethod(typeof(MagiaOdblokowania951), nameof(UpdPre)),
                postfix: null, transpiler: null,
                finalizer: new HarmonyMethod(typeof(MagiaOdblokowania951), nameof(UpdFin)));
            h.Patch(add,
                prefix: new HarmonyMethod(typeof(MagiaOdblokowania951), nameof(AddPre)),
                postfix: null, transpiler: null,
                finalizer: new HarmonyMethod(typeof(MagiaOdblokowania951), nameof(AddFin)));
            h.Patch(queue,
                prefix: new HarmonyMethod(typeof(MagiaOdblokowania951), nameof(QueuePre)),
                postfix: null, transpiler: null, finalizer: null);
        }

        private static void UpdPre()
        {
            // Post-increment compares the old depth, so only the outermost entry (0 → 1) clears
            // leftover messages.
            if (s_depth++ == 0) s_held.Clear();
        }

        // Finalizer: zwracamy oryginalny wyjątek (brak go → nic nie zmieniamy).
        private static Exception UpdFin(Exception __exception)
        {
            try
            {
                // Clamping to zero keeps an unmatched finalizer from leaving a negative depth;
                // Flush runs after the outermost call even when it threw.
                if (--s_depth <= 0) { s_depth = 0; Flush(); }
            }
            catch (Exception e) { MagiaLog.Site("Odblokowania951.Flush", e); }
            // Returning __exception unchanged makes Harmony rethrow the original exception, or
            // pass a normal return (null) through.
            return __exception;
        }

        private static void AddPre(Piece piece)
        {
            // Cleared before the check so a thrown exception leaves the piece treated as not ours.
            s_ours = false;
            try
            {
                s_ours = s_depth > 0 && piece != null && IsOurs(piece);
            }
            catch (Exception e) { MagiaLog.Site("Odblokowania951.AddPre", e); }
        }

        private static Exception AddFin(Exception __exception)
        {
            s_ours = false;
            return __exception;
        }

        private static bool QueuePre(Sprite icon, string topic, string description)
        {
            if (!s_ours || s_depth <= 0) return true;
            if (topic != "$msg_newpiece") return true;   // inne tematy nietknięte
            s_held.Add(new KeyValuePair<Sprite, string>(icon, description));
            // Returning false skips the game's QueueUnlockMsg, so the message exists only in
            // s_held.
            return false;
        }

        private static void Flush()
        {
            if (s_held.Count == 0) return;
            MessageHud hud = MessageHud.instance;
            // Copied and cleared before re-queuing; depth is already zero here, so the replayed
            // QueueUnlockMsg calls pass QueuePre unchanged.
            var items = s_held.ToArray();
            s_held.Clear();
            // Without a HUD the held messages are dropped, not kept for a later flush.
            if (hud == null) return;
            if (!MagiaOdblokowania951Rules.ShouldSummarize(items.Length))
            {
                foreach (var it in items)
                    hud.QueueUnlockMsg(it.Key, "$msg_newpiece", it.Value);
                return;
            }
            // Example: three held pieces give one message under the first icon, with topic
            // Topic(3) and body Body(3, first localized name).
            string first = items[0].Value;
            try { if (Localization.instance != null) first = Localization.instance.Localize(first); }
            catch (Exception e) { MagiaLog.Site("Odblokowania951.Loc", e); }
            hud.QueueUnlockMsg(items[0].Key, MagiaOdblokowania951Rules.Topic(items.Length),
                MagiaOdblokowania951Rules.Body(items.Length, first));
        }

        private static bool IsOurs(Piece piece)
        {
            string name = global::Utils.GetPrefabName(piece.gameObject);
            if (string.IsNullOrEmpty(name)) return false;
            if (s_isOurs.TryGetValue(name, out bool cached)) return cached;
            bool ours = false;
            try
            {
                // Owned when Jotunn's piece registry names a source mod whose GUID IsOwn accepts
                // against OwnGuids().
                var cp = Jotunn.Managers.PieceManager.Instance?.GetPiece(name);
                ours = cp != null && cp.SourceMod != null
                       && MagiaMlotek4209Rules.IsOwn(cp.SourceMod.GUID,
                           MagiaMlotek4209.OwnGuids());
            }
            catch (Exception e) { MagiaLog.Site("Odblokowania951.IsOurs", e); }
            // Name-based fallback when the registry gives no match or its lookup threw.
            if (!ours) ours = MagiaOdblokowania951Rules.LooksOurs(name, piece.m_name);
            s_isOurs[name] = ours;
            return ours;
        }
    }
}
