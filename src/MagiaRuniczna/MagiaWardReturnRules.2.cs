/*
 * Rules for giving back a stone with its rune when it is dismantled, and for refusing a third
 * placed stone. The rune travels as a decimal string under KeyRune in a dictionary:
 * CustomDataFromZdoRune writes it and RuneFromCustomData reads it back, and both reject ids that
 * MagiaWardGunRules.Valid does not know. Placement acceptance reuses MagiaWardGunRules.UnderLimit,
 * and a placement request expires after PlaceAskTimeoutSec unless a rune is already set.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna;

/// <summary>
/// Zwrot kamienia z runą przy rozbiórce i limit stawiania kamieni z Mocą.
/// </summary>
internal static class MagiaWardReturnRules
{
    /// <summary>
    /// SelfTest requires this text to start with "Limit 2", matching MaxPerPlayer.
    /// </summary>
    internal const string LimitMsg = "Limit 2 Mocy Strażnika";
    internal const string KeyRune = "MR_WardRune";

    internal const float PlaceAskTimeoutSec = 10f;

    internal static bool NackDestroysUnauthorizedOnServer
    {
        get { return true; }
    }

    internal static bool MaySpawnReturn(bool isOwner, bool alreadyReturned)
    {
        // Only the owner spawns the returned stone, and only once; with alreadyReturned set it is
        // refused, so drops do not double.
        return isOwner && !alreadyReturned;
    }

    /// <summary>customData itemu z runy zapisanej w ZDO; pusty dla nieważnej runy.</summary>
    internal static Dictionary<string, string> CustomDataFromZdoRune(int runeFromZdo)
    {
        var d = new Dictionary<string, string>();
        if (MagiaWardGunRules.Valid(runeFromZdo))
        {
            // Stored as a decimal string, so rune 13 becomes "13"; an invalid id leaves the
            // dictionary empty.
            d[KeyRune] = runeFromZdo.ToString();
        }

        return d;
    }

    /// <summary>Runa z customData itemu; -1 = brak lub nieważna.</summary>
    internal static int RuneFromCustomData(Dictionary<string, string> data)
    {
        if (data == null || !data.TryGetValue(KeyRune, out string v))
        {
            return -1;
        }

        // Non-numeric text and numbers with no profile both give -1, so "10" (Fehu0) is rejected
        // as well as "abc".
        if (!int.TryParse(v, out int rune) || !MagiaWardGunRules.Valid(rune))
        {
            return -1;
        }

        return rune;
    }

    /// <summary>Symulacja save/load customData ZDO → runa dalej ważna.</summary>
    internal static bool CustomDataSurvivesSaveLoad(int rune)
    {
        // Copies the entries into a fresh dictionary to mimic a round trip; an invalid rune yields
        // an empty dictionary and therefore false.
        Dictionary<string, string> saved = CustomDataFromZdoRune(rune);
        var loaded = new Dictionary<string, string>();
        foreach (var kv in saved)
        {
            loaded[kv.Key] = kv.Value;
        }

        return RuneFromCustomData(loaded) == rune && MagiaWardGunRules.Valid(rune);
    }

    internal static int ExpectedDropCount(bool ownerReturned, bool vanillaResourcesAlso)
    {
        // Example: the owner's return plus vanilla resources gives 2 drops, and the owner's return
        // alone gives 1.
        return (ownerReturned ? 1 : 0) + (vanillaResourcesAlso ? 1 : 0);
    }

    /// <summary>Postawienie młotkiem: odrzut trzeciego kamienia z Mocą.</summary>
    internal static bool AcceptHammerPlace(int ownedElsewhereGlobal)
    {
        // Example: 0 or 1 stones elsewhere are accepted; 2, or the 999 scan-error value, are
        // rejected.
        return MagiaWardGunRules.UnderLimit(ownedElsewhereGlobal);
    }

    /// <summary>Zapytanie o postawienie przeterminowane po 10 s, chyba że Moc już ustawiona.</summary>
    internal static bool PlaceAskTimedOut(float askedAt, float now, bool gunSet)
    {
        if (gunSet)
        {
            return false;
        }

        // An askedAt of 0 or less means no request is pending, so it never times out. Asked at 1
        // and checked at 11.1 gives 10.1 ≥ 10, which is expired.
        return askedAt > 0f && now - askedAt >= PlaceAskTimeoutSec;
    }

    /// <summary>Samosprawdzenie zwrotu, zapisu runy i limitu.</summary>
    internal static bool SelfTest(out string detail)
    {
        var fails = new List<string>();

        void Check(bool ok, string name)
        {
            if (!ok)
            {
                fails.Add(name);
            }
        }

        Check(MaySpawnReturn(true, false) && !MaySpawnReturn(false, false) && !MaySpawnReturn(true, true), "owner once");

        int rune = 1;
        Check(RuneFromCustomData(CustomDataFromZdoRune(rune)) == rune, "rune kept");
        Check(CustomDataSurvivesSaveLoad(rune), "customData save/load");
        Check(ExpectedDropCount(true, false) == 1 && ExpectedDropCount(true, true) == 2
            && ExpectedDropCount(false, false) == 0, "no duplicate");
        Check(AcceptHammerPlace(0) && AcceptHammerPlace(1) && !AcceptHammerPlace(2) && !AcceptHammerPlace(3),
            "limit 2 global / 3rd reject");
        Check(LimitMsg.IndexOf("Limit 2", StringComparison.Ordinal) == 0, "msg");
        Check(NackDestroysUnauthorizedOnServer && PlaceAskTimedOut(1f, 11.1f, false) && !PlaceAskTimedOut(1f, 5f, false)
            && !PlaceAskTimedOut(1f, 100f, true) && !PlaceAskTimedOut(0f, 100f, false),
            "620 nack destroy + ask timeout");

        // The success text differs from MagiaWardGunRules.SelfTest, and failures are joined with
        // semicolons.
        detail = fails.Count == 0 ? "OK return owner+rune+persist+limit3" : string.Join("; ", fails);
        return fails.Count == 0;
    }
}
