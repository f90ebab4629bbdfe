using System;

namespace MagiaRuniczna;

// Czyste reguły dwóch amuletów bez Unity:
//   Dagaz — zdejmuje uciążliwe negatywne statusy (smoła, mróz, trucizna, dym)
//           co ~3 s, po 3 Y za zdjęty status.
//   Uruz — płaci 5 Y za jeden zablokowany impuls krwawienia.
// Bufor obu: 15 Y.

internal static class AmuletCleanseRules
{
    internal const float DefaultDagazCost = 3f;
    internal const float DefaultDagazEvery = 3f;
    internal const float DefaultUruzBleedCost = 5f;
    internal const float BankCap = 15f;
    internal const string DagazCostKey = "DagazAmuletKosztYV1";
    internal const string DagazEveryKey = "DagazAmuletCoIleSekundV1";
    internal const string UruzBleedKey = "UruzAmuletKrwawienieKosztYV1";

    // Nazwy prefabów statusów, które Dagaz zdejmuje.
    internal static readonly string[] DagazStatuses =
        { "Tared", "Frost", "Poison", "Smoked" }; // Burning odrzucone

    // Czas kolejnej płatności. Odstęp nigdy krótszy niż pół sekundy,
    // także gdy ktoś edytuje konfigurację ręcznie.
    internal static bool Due(float now, float last, float every)
    {
        // A config value below 0.5 s, including zero or a negative number, is treated as 0.5 s.
        return now - last >= Math.Max(0.5f, every);
    }

    // Ile zdjętych statusów da się opłacić z rezerwy.
    internal static int Affordable(float have, float cost, int want)
    {
        // If nothing is wanted, nothing is paid; if the cost is zero or less, everything wanted is
        // affordable.
        if (want <= 0) return 0;
        if (cost <= 0f) return want;
        // The 0.0001 epsilon keeps, for example, 6 Y / 3 Y at 2 even when 6 carries float error; a
        // negative balance counts as 0. For example, 7 Y at 3 Y each gives 2.
        return Math.Max(0, Math.Min(want,
            (int)Math.Floor((Math.Max(0f, have) + 0.0001f) / cost)));
    }

    internal static float BankAdd(float bank, float got)
    {
        // Negative inputs are treated as 0 and the result is capped at 15; for example, 12 + 10
        // gives 15.
        return Math.Min(BankCap, Math.Max(0f, bank) + Math.Max(0f, got));
    }

    internal static float BankWant(float bank)
    {
        // This is how much more the buffer can hold; for example, 5 Y needs 10 more, and 20 Y
        // needs 0.
        return Math.Max(0f, BankCap - Math.Max(0f, bank));
    }

    internal static bool SelfTest(out string detail)
    {
        // Only the first failing check is reported, since later checks run only in the else
        // branches.
        string fail = null;
        // Dagaz: co 3 s, odstęp nigdy krótszy niż 0,5 s.
        if (!Due(10f, 7f, 3f) || Due(10f, 8f, 3f)) fail = "odstęp 3 s";
        // Ile zdjąć: z 7 Y starcza na 2 × 3 Y, z 20 Y na wszystkie 4.
        else if (Affordable(7f, 3f, 4) != 2 || Affordable(20f, 3f, 4) != 4
            || Affordable(2f, 3f, 1) != 0 || Affordable(9f, 0f, 3) != 3
            || Affordable(9f, 3f, 0) != 0) fail = "ile zdjąć";
        // Bufor rośnie do 15 Y i nigdy nie płaci czegoś, czego nie ma.
        else if (BankAdd(12f, 10f) != 15f || BankWant(5f) != 10f || BankWant(20f) != 0f)
            fail = "bufor";
        // Żadnych nowych statusów do zdejmowania bez świadomej zmiany listy.
        else if (DagazStatuses.Length != 4 || Array.IndexOf(DagazStatuses, "Burning") >= 0)
            fail = "lista statusów";

        detail = fail ?? "Dagaz: co 3 s, 3 Y za zdjęty status (smoła, mróz, trucizna, dym); Uruz: 5 Y za zablokowane krwawienie; bufor 15 Y";
        return fail == null;
    }
}
