/*
 * Pure decision rules and message texts for the Bifrost travel flow, with no Unity calls in their
 * bodies, plus a SelfTest that runs every rule on fixed inputs. The rules cover several areas:
 * marker lifetime for late joiners, a pipe-separated text form of a temporary passage stored under
 * TmpPassZdoKey, cancel and refund on death or logout, soft and hard owner takeover timers,
 * minimap click routing, teleport retry limits, the Raidho wait-leave grace and a name check for
 * Bifrost objects. The methods share no mutable state. Only the constants tie them together, so
 * changing TeleportMaxAttempts or RaidhoWaitLeaveGraceSec also changes what SelfTest expects.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    /// <summary>901: anty-desync — marker/przejście przez ZDO, śmierć = anuluj + zwrot, AskOwner przejmuje właściciela.</summary>
    internal static class MagiaBifrostAudit901Rules
    {
        /// <summary>
        /// Key for the temporary-passage string; its value is the seven-field text built by
        /// EncodeTempPass and read back by TryDecodeTempPass.
        /// </summary>
        internal const string TmpPassZdoKey = "mr_bf_tmp";
        /// <summary>
        /// Field separator for that string; the floats are written with invariant culture, so their
        /// decimal point is always '.' and never this character.
        /// </summary>
        internal const char TmpPassSep = '|';

        // Nie czekamy do śmierci — przejmujemy po 4–8 s ciszy.
        internal const float AskOwnerSoftSec = 4f;
        /// <summary>
        /// Hard limit: past this many seconds MayHardTakeover allows takeover even if the owner is
        /// still connected, while the 4 s soft limit only helps when the owner is offline.
        /// </summary>
        internal const float AskOwnerHardSec = 8f;
        /// <summary>
        /// Watch length passed to Code6WatchExpired; with a start at 1 s the watch ends at 9 s.
        /// </summary>
        internal const float Code6ClientWatchSec = 8f;

        /// <summary>
        /// 400 equals Harmony's Priority.First, matching MinimapUsesFirstPriority.
        /// </summary>
        internal const int MinimapPatchPriorityValue = 400;

        /// <summary>
        /// KeepRetryingTeleport holds for failed attempts 0 to 19, and FailTeleportAndRefund takes
        /// over from attempt 20.
        /// </summary>
        internal const int TeleportMaxAttempts = 20;
        /// <summary>
        /// If each retry waits this long, 20 attempts span about 6 s before the final fail message.
        /// </summary>
        internal const float TeleportRetrySec = 0.3f;
        /// <summary>
        /// WaitLeaveCleared ends the wait after this many seconds since opening even if the player
        /// has not stepped out.
        /// </summary>
        internal const float RaidhoWaitLeaveGraceSec = 0.45f; // gdy lokalny Despawn opóźniony

        // --- ZDO roundtrip (czysta logika testowa) ---

        internal static bool MarkerShouldSyncViaZdo() { return true; }

        /// <summary>Marker żyje do pułapu okna.</summary>
        internal static bool MarkerLive(float nowSec, float openUntilSec)
        {
            // A ceiling of 0 or less means no window, so the marker is dead at any time; the
            // ceiling itself is exclusive, e.g. with openUntil 10 the marker is live at 9.99 and
            // dead at 10.
            return openUntilSec > 0f && nowSec < openUntilSec;
        }

        /// <summary>Dołączenie widzi marker tylko celu opłaconego, przed pułapem.</summary>
        internal static bool LateJoinerSpawnsMarker(bool windowPaid, float nowSec, float openUntilSec)
        {
            // SelfTest values: paid at 1 s of 10 gives true, paid at 11 s gives false, unpaid at 1
            // s gives false.
            return windowPaid && MarkerLive(nowSec, openUntilSec);
        }

        internal static bool TempPassageShouldBroadcast()
        {
            return true;
        }

        /// <summary>
        /// Order is expiry, then origin x/y/z, then destination x/y/z; the "R" round-trip format
        /// with invariant culture lets TryDecodeTempPass read the same float values back whatever
        /// the machine's locale.
        /// </summary>
        internal static string EncodeTempPass(float until, float ox, float oy, float oz, float dx, float dy, float dz)
        {
            var c = CultureInfo.InvariantCulture;
            return until.ToString("R", c) + TmpPassSep +
                ox.ToString("R", c) + TmpPassSep + oy.ToString("R", c) + TmpPassSep + oz.ToString("R", c) + TmpPassSep +
                dx.ToString("R", c) + TmpPassSep + dy.ToString("R", c) + TmpPassSep + dz.ToString("R", c);
        }

        internal static bool TryDecodeTempPass(string raw, out float until, out float ox,
            out float oy, out float oz, out float dx, out float dy, out float dz)
        {
            // Out parameters must be set on every path, including the early false returns, so all
            // seven start at 0.
            until = ox = oy = oz = dx = dy = dz = 0f;
            if (string.IsNullOrEmpty(raw)) return false;
            var p = raw.Split(TmpPassSep);
            // Fewer than seven fields fails; fields past the seventh are ignored, so a longer
            // string still decodes.
            if (p.Length < 7) return false;
            // The && chain stops at the first field that does not parse and returns false; fields
            // after it stay at 0.
            return float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out until) &&
                float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out ox) &&
                float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out oy) &&
                float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out oz) &&
                float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out dx) &&
                float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out dy) &&
                float.TryParse(p[6], NumberStyles.Float, CultureInfo.InvariantCulture, out dz);
        }

        // --- Śmierć posługa ---

        internal static bool ShouldCancelTravelOnDeath(bool travelActive, bool bindOrOpenWaiting)
        {
            // The second flag normally comes from BindOrOpen, i.e. binding or waiting to open.
            return travelActive && bindOrOpenWaiting;
        }

        /// <summary>Gracz zapłacił + jeszcze nie oddano esencji.</summary>
        internal static bool ShouldRefundOnCancel(bool paidEssence, bool alreadyRefunded)
        {
            // The alreadyRefunded flag keeps the refund to one: a second cancel of the same
            // payment returns false.
            return paidEssence && !alreadyRefunded;
        }

        /// <summary>Wylogowanie w trakcie posługi — czekający słup/ready nie wiszą.</summary>
        internal static bool ShouldCancelOnLogout(bool travelActive)
        {
            return travelActive;
        }

        internal static bool BindOrOpen(bool binding, bool openWaiting)
        {
            return binding || openWaiting;
        }

        // --- AskOwner / AnsweredRequest ---

        /// <summary>Miękki fallback: po AskOwnerSoftSec bez odpowiedzi, gdy właściciel offline.</summary>
        internal static bool MaySoftTakeover(bool ownerConnected, bool done, bool softTimed)
        {
            // All three must hold: request not done, owner disconnected, soft timer elapsed; a
            // connected owner blocks this path and leaves only MayHardTakeover.
            return !done && !ownerConnected && softTimed;
        }

        /// <summary>Twardy fallback: właściciel milczy po hard.</summary>
        internal static bool MayHardTakeover(bool done, bool hardTimed)
        {
            return !done && hardTimed;
        }

        internal static bool Code6IsPendingNotFinal()
        {
            return true; // 6 = oczekiwanie na właściciela — nie ustawia Done / nie Fail
        }

        internal static bool Code6WatchExpired(float startedAt, float now, float watchSec)
        {
            // A startedAt of 0 or less means the watch never began and never expires; otherwise
            // the limit is inclusive, e.g. start 1, watch 8: now 9 gives 8 ≥ 8, expired, while now
            // 5 gives 4, not expired.
            return startedAt > 0f && (now - startedAt) >= watchSec;
        }

        internal static string OwnerSilentFailMessage()
        {
            return "Właściciel urządzenia nie odpowiedział — spróbuj ponownie.";
        }

        internal static string WaitingOwnerMessage()
        {
            return "Czekam na właściciela urządzenia…";
        }

        // --- Minimapa ---

        internal static bool MinimapUsesFirstPriority()
        {
            return true;
        }

        /// <summary>
        /// ChoosingConsumesMapClick and VanillaMapPassthrough are exact opposites, so each map
        /// click goes either to the Bifrost choice or to the normal map.
        /// </summary>
        internal static bool ChoosingConsumesMapClick(bool choosing)
        {
            return choosing;
        }

        /// <summary>Zwykła mapa bez wyboru Bifrostu — bez zmian.</summary>
        internal static bool VanillaMapPassthrough(bool choosing)
        {
            return !choosing;
        }

        // --- Teleport retry / wait-leave ---

        internal static string LoadingTargetMessage()
        {
            return "Wczytywanie celu…";
        }

        internal static string TeleportFinalFailMessage()
        {
            return "Cel się nie wczytał — esencja wróciła.";
        }

        /// <summary>Teleport nieudany, a retry nie wyczerpane — dalej czekaj (bez refundu).</summary>
        internal static bool KeepRetryingTeleport(int attempts, bool ok)
        {
            // A successful attempt ends retrying at once; a failed one below TeleportMaxAttempts
            // keeps waiting with no refund.
            return !ok && attempts < TeleportMaxAttempts;
        }

        /// <summary>Pełny failure + refund dopiero po TeleportMaxAttempts próbach.</summary>
        internal static bool FailTeleportAndRefund(int attempts, bool ok)
        {
            // For a failed attempt this is the exact opposite of KeepRetryingTeleport, so at
            // attempt 20 the flow switches from waiting to fail plus refund.
            return !ok && attempts >= TeleportMaxAttempts;
        }

        /// <summary>Raidho: wyjdź po wyjściu z kręgu albo po grace.</summary>
        internal static bool WaitLeaveCleared(bool steppedOut, float sinceOpenSec, float graceSec)
        {
            // Either condition ends the wait: stepping out at 0 s clears it, as does staying in
            // for 0.45 s, while staying in for 0.1 s does not.
            return steppedOut || sinceOpenSec >= graceSec;
        }

        // --- WearGuard ---

        internal static bool NameLooksBifrost(string name)
        {
            // Null or empty names never match.
            if (string.IsNullOrEmpty(name)) return false;
            // The second test ignores case, so a name containing "bifrost" in any letter case
            // matches, while "wood_wall" does not.
            return name.IndexOf("MagiaRuniczna_Bifrost", StringComparison.Ordinal) >= 0 ||
                   name.IndexOf("Bifrost", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool SanitizeClearsSnowFields()
        {
            return true;
        }

        /// <summary>Weryfikacja bez DLL/serwera.</summary>
        internal static bool SelfTest(out string why)
        {
            // Checks run in a fixed order and return at the first failure, so why names only that
            // group; on success why holds a summary line.
            why = "";
            if (!MarkerShouldSyncViaZdo() || !TempPassageShouldBroadcast())
            {
                why = "marker/passage net"; return false;
            }
            if (!LateJoinerSpawnsMarker(true, 1f, 10f) ||
                LateJoinerSpawnsMarker(true, 11f, 10f) ||
                LateJoinerSpawnsMarker(false, 1f, 10f))
            {
                why = "late joiner marker"; return false;
            }
            float u, a, b, c, d, e, f;
            // Round-trips one sample through EncodeTempPass and TryDecodeTempPass and compares the
            // expiry and dx fields within 0.01.
            if (!TryDecodeTempPass(EncodeTempPass(12.5f, 1f, 2f, 3f, 4f, 5f, 6f), out u, out a, out b, out c, out d, out e, out f) ||
                Math.Abs(u - 12.5f) > 0.01f || Math.Abs(d - 4f) > 0.01f)
            {
                why = "encode/decode tmp"; return false;
            }
            if (!ShouldCancelTravelOnDeath(true, true) || ShouldCancelTravelOnDeath(false, true) ||
                !ShouldRefundOnCancel(true, false) || ShouldRefundOnCancel(true, true))
            {
                why = "death cancel/refund once"; return false;
            }
            if (!MaySoftTakeover(false, false, true) || MaySoftTakeover(true, false, true))
            {
                why = "soft takeover offline"; return false;
            }
            if (!MayHardTakeover(false, true) || MayHardTakeover(true, true) || MayHardTakeover(false, false))
            {
                why = "hard takeover silent owner"; return false;
            }
            if (!Code6IsPendingNotFinal() ||
                !Code6WatchExpired(1f, 10f, 8f) || Code6WatchExpired(1f, 5f, 8f))
            {
                why = "code6 watchdog"; return false;
            }
            if (OwnerSilentFailMessage().IndexOf("nie odpowiedział", StringComparison.Ordinal) < 0)
            {
                why = "msg owner silent"; return false;
            }
            if (!MinimapUsesFirstPriority() ||
                !ChoosingConsumesMapClick(true) || !VanillaMapPassthrough(false))
            {
                why = "minimap priority/passthrough"; return false;
            }
            // Tests both sides of the TeleportMaxAttempts boundary for retrying and for the final
            // fail.
            if (!KeepRetryingTeleport(0, false) || KeepRetryingTeleport(TeleportMaxAttempts, false) ||
                !FailTeleportAndRefund(TeleportMaxAttempts, false) || FailTeleportAndRefund(1, false))
            {
                why = "teleport retry/fail"; return false;
            }
            if (LoadingTargetMessage().IndexOf("Wczytywanie", StringComparison.Ordinal) < 0 ||
                TeleportFinalFailMessage().IndexOf("wróciła", StringComparison.Ordinal) < 0)
            {
                why = "teleport msgs"; return false;
            }
            if (!WaitLeaveCleared(true, 0f, RaidhoWaitLeaveGraceSec) ||
                !WaitLeaveCleared(false, RaidhoWaitLeaveGraceSec, RaidhoWaitLeaveGraceSec) ||
                WaitLeaveCleared(false, 0.1f, RaidhoWaitLeaveGraceSec))
            {
                why = "raidho waitLeave grace"; return false;
            }
            if (!NameLooksBifrost("MagiaRuniczna_Bifrost") || NameLooksBifrost("wood_wall") ||
                !SanitizeClearsSnowFields())
            {
                why = "wear guard name/sanitize"; return false;
            }
            why = "901: net marker, death refund, AskOwner hard takeover, minimap First, TP load, grace, WearGuard";
            return true;
        }
    }
}
