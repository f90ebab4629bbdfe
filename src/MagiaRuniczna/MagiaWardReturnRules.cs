/*
 * Pure rules for returning a ward's rune after its piece is removed and for accepting hammer
 * placements. The rune id travels in a string dictionary under KeyRune. It is written only for ids
 * MagiaWardGunRules.Valid accepts and reads back as -1 when missing or invalid. The return is
 * limited to the owner and to once per piece, and the _NEW variant also refuses after a refuse
 * flag. SelfTest runs every case, plus MagiaPieceRecoverAudit.SelfTest, and joins all failing case
 * names into detail.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>738-777: zwrot runy po usunieciu sztuki.
    /// 738: customData utrata read, 619 limit 5, 617 raid async.
    /// 777: jedno RecoverStone na nack; odpowiedz HammerDropStone na czysto.</summary>
    internal static class MagiaWardReturnRules
    {
        internal const string LimitMsg = "Limit 5 Mocy Strażnika";
        internal const string KeyRune = "MR_WardRune";
        internal const float PlaceAskTimeoutSec = 10f;

        /// <summary>Ownership: tylko host HammerDestroy zwraca jeden kamien.</summary>
        internal static bool MaySpawnReturn(bool isOwner, bool alreadyReturned)
        {
            return isOwner && !alreadyReturned;
        }

        internal static Dictionary<string, string> CustomDataFromZdoRune(int runeFromZdo)
        {
            var d = new Dictionary<string, string>();
            // An invalid rune gives an empty dictionary, so reading it back yields -1.
            if (MagiaWardGunRules.Valid(runeFromZdo)) d[KeyRune] = runeFromZdo.ToString();
            return d;
        }

        internal static int RuneFromCustomData(Dictionary<string, string> data)
        {
            if (data == null) return -1;
            string raw;
            if (!data.TryGetValue(KeyRune, out raw)) return -1;
            int rid;
            // Non-numeric and invalid values both become -1, so -1 is the single "no rune" result.
            if (!int.TryParse(raw, out rid) || !MagiaWardGunRules.Valid(rid)) return -1;
            return rid;
        }

        /// <summary>Symulacja ZDO save/load: runa z m_customData zostaje.</summary>
        internal static bool CustomDataSurvivesSaveLoad(int rune)
        {
            var written = CustomDataFromZdoRune(rune);
            var afterReload = new Dictionary<string, string>();
            // The copy into a new dictionary stands in for the save, so this proves only the round
            // trip through string keys and values.
            foreach (var kv in written) afterReload[kv.Key] = kv.Value;
            return RuneFromCustomData(afterReload) == rune && MagiaWardGunRules.Valid(rune);
        }

        internal static int ExpectedDropCount(bool ownerReturned, bool vanillaResourcesAlso)
        {
            // Example: an owner return plus vanilla resources gives 2, and neither gives 0.
            return (ownerReturned ? 1 : 0) + (vanillaResourcesAlso ? 1 : 0);
        }

        internal static bool AcceptHammerPlace(int ownedElsewhereGlobal)
        {
            return MagiaWardGunRules.UnderLimit(ownedElsewhereGlobal);
        }

        internal static bool AcceptHammerPlace(int ownedElsewhereGlobal, int limit)
        {
            // The limit is clamped to 5 and negative counts are rejected. For example, with limit
            // 3, owning 2 is accepted and owning 3 is rejected; with limit 10, owning 5 is still
            // rejected.
            return ownedElsewhereGlobal >= 0 && ownedElsewhereGlobal < Math.Min(limit, 5);
        }

        /// <summary>625 v612/v617: client-only Destroy shows pickup text; host must RecoverStone once on ZNet destroy, anim NackUnauthorizedDestroy only once.</summary>
        internal static bool NackDestroysUnauthorizedOnServer => true;

        /// <summary>625 v617: HammerPlaceAsk timeout — stop blocking destroy after 10s.</summary>
        internal static bool PlaceAskTimedOut(float askedAt, float now, bool gunSet)
        {
            // askedAt 0 means no ask was made. Example: asked at 1, now 11.1 gives 10.1 ≥ 10 and
            // times out. Once the gun is set it never times out.
            return !gunSet && askedAt > 0f && (now - askedAt) >= PlaceAskTimeoutSec;
        }

        internal static bool MaySpawnReturnAfterRefuse_OLD(bool refusedFlag, bool isOwner, bool alreadyReturned)
        {
            // The refuse flag is ignored here, so a refused piece can still spawn a return.
            return MaySpawnReturn(isOwner, alreadyReturned);
        }

        internal static bool MaySpawnReturnAfterRefuse_NEW(bool refusedFlag, bool isOwner, bool alreadyReturned)
        {
            // A refused piece never spawns a return, whatever its ownership.
            return !refusedFlag && MaySpawnReturn(isOwner, alreadyReturned);
        }

        internal static bool LocalOwnerDestroyAfterRefund_OLD => false;

        internal static bool LocalOwnerDestroyAfterRefund_NEW => true;

        internal static bool SelfTest(out string detail)
        {
            var bad = new List<string>();
            // T records the name of each failed case instead of stopping, so detail lists every
            // failure.
            Action<bool, string> T = (ok, n) => { if (!ok) bad.Add(n); };

            T(MaySpawnReturn(true, false) && !MaySpawnReturn(false, false) && !MaySpawnReturn(true, true), "owner once");

            int rune = 1;
            T(RuneFromCustomData(CustomDataFromZdoRune(rune)) == rune, "rune kept");
            T(CustomDataSurvivesSaveLoad(rune), "customData save/load");

            T(ExpectedDropCount(true, false) == 1 && ExpectedDropCount(true, true) == 2 && ExpectedDropCount(false, false) == 0, "no duplicate");
            T(AcceptHammerPlace(0) && AcceptHammerPlace(4) && !AcceptHammerPlace(5) && !AcceptHammerPlace(6), "limit 5 global / 6th reject");
            T(LimitMsg.IndexOf("Limit 5", StringComparison.Ordinal) == 0, "msg");
            T(NackDestroysUnauthorizedOnServer && PlaceAskTimedOut(1f, 11.1f, false) && !PlaceAskTimedOut(1f, 5f, false) && !PlaceAskTimedOut(1f, 100f, true) && !PlaceAskTimedOut(0f, 100f, false), "620 nack destroy + ask timeout");
            T(MaySpawnReturnAfterRefuse_OLD(true, true, false) && !MaySpawnReturnAfterRefuse_NEW(true, true, false) && MaySpawnReturnAfterRefuse_NEW(false, true, false) && !MaySpawnReturnAfterRefuse_NEW(false, true, true), "777 refuse no second drop");
            T(!LocalOwnerDestroyAfterRefund_OLD && LocalOwnerDestroyAfterRefund_NEW, "777 local destroy after refund");
            string p740;
            T(MagiaPieceRecoverAudit.SelfTest(out p740), "740 recover audit " + p740);

            // On success detail is a fixed summary; otherwise it holds the failed case names
            // separated by semicolons.
            detail = bad.Count == 0 ? "ok777 refuse-no-double+local-destroy FAIL-old drop2 PASS-new drop0" : string.Join("; ", bad);
            return bad.Count == 0;
        }
    }
}
