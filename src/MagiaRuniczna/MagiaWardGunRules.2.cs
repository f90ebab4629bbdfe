/*
 * Holds pure rules and data for runes engraved on ward stones: a table of 14 rune profiles plus
 * small functions for targeting, firing, heat, charging stages, support upkeep and hover and book
 * text. Find looks up a profile by rune id in Guns, and most other methods take that profile or
 * resolve a rune id through it, so the table is the one source of rune numbers. No method writes
 * any field; callers pass in time, heat, Zapas and flags and keep the results themselves. SelfTest
 * runs the rules against fixed cases and reports failures by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna;

/// <summary>
/// Moc Strażnika. Pure - bez Unity. Atak tylko wroga; wsparcie tylko gracza.
/// </summary>
internal static class MagiaWardGunRules
{
    /// <summary>
    /// Rune ids used as keys into Guns; each appears in exactly one profile, and Find returns null
    /// for any id not listed.
    /// </summary>
    internal const int Kenaz = 8;
    internal const int Isaz = 5;
    internal const int Thurisaz = 16;
    internal const int Sowilo = 0;
    internal const int Hagalaz = 2;
    internal const int Laguz = 18;
    internal const int Tiwaz = 11;
    internal const int Eihwaz = 7;
    internal const int Berkano = 4;
    internal const int Algiz = 13;
    internal const int Wunjo = 1;
    internal const int Dagaz = 20;
    internal const int Naudiz = 17;
    internal const int Uruz = 15;
    internal const string Title = "Moc Strażnika";
    /// <summary>
    /// UnderLimit allows placement while the count is below this, so 0 or 1 existing stones pass
    /// and 2 do not.
    /// </summary>
    internal const int MaxPerPlayer = 2;
    /// <summary>
    /// Overheats is true at or above HeatMax; Cool removes CoolPerSec per second, so heat of 100
    /// needs 12.5 s to reach 0.
    /// </summary>
    internal const float HeatMax = 100f;
    internal const float CoolPerSec = 8f;
    internal const float OverheatSec = 6f;
    /// <summary>Skan co 1 s, gdy ktoś jest blisko.</summary>
    internal const float ScanNear = 1f;
    /// <summary>
    /// Scan period when nobody is near, returned by ScanEvery(false).
    /// </summary>
    internal const float ScanFar = 10f;
    internal const float EyeHeight = 1.4f;
    /// <summary>
    /// EngraveHold separates a short E press from a long one in both OnHold and StageAt; StageHold
    /// is the extra hold time for each further stage.
    /// </summary>
    internal const float EngraveHold = 0.6f;
    internal const float StageHold = 1.0f;
    /// <summary>Koszt Zapasu za etap ZAP 1..3 = N*10.</summary>
    internal const float StageCost = 10f;
    /// <summary>Y/s wpadają do Zapasu (do limitu stage N).</summary>
    internal const float PourPerSec = 10f;
    internal const float BlindSec = 4f;
    internal const float BossBlindSec = 1f;
    /// <summary>Bez wrogów w zasięgu = 0 Y/s.</summary>
    internal const float IdlePerSec = 0f;
    internal const float TargetWindow = 2f;

    /// <summary>
    /// Support profiles use this as their Range, which Range() then clamps further to the stone's
    /// own radius.
    /// </summary>
    internal const float SupportRadius = 15f;
    internal const float StaminaMax = 1.15f;
    internal const float StaminaRegen = 1.25f;
    internal const float HealPerSec = 2f;
    internal const float AlgizTaken = 0.85f;
    internal const float RestFaster = 1.5f;
    internal const float DagazEvery = 10f;
    internal const float NaudizSteal = 8f;
    internal const float NaudizHealRadius = 15f;
    internal const float UruzPushRange = 5f;
    internal const float UruzPushForce = 100f;
    internal const float UruzBossPushMul = 0.25f;
    internal const int MaxGunsPerTarget = 3;
    internal const int MaxStage = 3;
    /// <summary>
    /// An id with no profile in Guns; SelfTest uses it as the invalid-rune case for Valid and
    /// BookLine.
    /// </summary>
    internal const int Fehu0 = 10;

    internal const string HowTo = "Działa: w Kręgu (Tworzenie) zrób Kamień strażniczy z materiałów, w Zaklinaniu wyryj Moc Strażnika (jedna z 14 run), potem postaw młotkiem. Krótkie E = bańka, przytrzymaj E = ładuj Zapas.";
    internal const string Note = "Uwaga: 1 runa na kamień, najwyżej 2 kamienie z Mocą na gracza. Rozbiórka oddaje kamień z runą.";
    internal const string ListLine = "Runy Mocy Strażnika – bojowe: Kenaz, Isaz, Thurisaz, Sowilo, Hagalaz, Laguz, Tiwaz, Naudiz, Uruz; wsparcie (15 m): Eihwaz, Berkano, Algiz, Wunjo, Dagaz";
    /// <summary>
    /// Matches the +2 komfortu stated in Wunjo's description.
    /// </summary>
    internal const int ComfortAdd = 2;

    /// <summary>Mapa runa→opis.</summary>
    internal static string DescOf(int rune)
    {
        // Keyed on the rune constants; any other id gives null, which SelfTest reports as a
        // failure for a listed profile.
        return rune switch
        {
            Kenaz => "Ognista kula co 3 s: 20 ognia i 10 obuchowych, rozprysk 2,5 m. 3 Y za strzał.",
            Isaz => "Lodowy odłamek co 2 s: 12 mrozu i 8 kłutych, spowalnia. 2 Y za strzał.",
            Thurisaz => "Salwa 3 kolców co 4 s, po 10 kłutych. 3 Y za salwę.",
            Sowilo => "Błysk co 6 s oślepia na 4 s (bossa na 1 s), bez obrażeń. 2 Y za błysk.",
            Hagalaz => "Grad 5 śnieżek z góry co 8 s, po 6 obuchowych i 6 mrozu. 5 Y za grad.",
            Laguz => "Fala co 4 s: 8 mrozu i odepchnięcie od kamienia. 2 Y za falę.",
            Tiwaz => "Smoła co 5 s: 5 trucizny i spowolnienie. 2 Y za strzał.",
            Eihwaz => "Sojusznicy w 15 m: +15% maks. kondycji i szybsze jej odnawianie. 0,05 Y/s na gracza.",
            Berkano => "Sojusznicy w 15 m leczą się 2 HP/s. 0,1 Y/s tylko podczas leczenia.",
            Algiz => "Sojusznicy w 15 m otrzymują o 15% mniej obrażeń. 0,05 Y/s na gracza.",
            Wunjo => "Sojusznicy w 15 m mają +2 komfortu. 0,05 Y/s na gracza.",
            Dagaz => "Co 10 s zdejmuje sojusznikom w 15 m truciznę, ogień, mróz, mokrość i krwawienie. 0,05 Y/s na gracza.",
            Naudiz => "Kradzież życia co 3 s: 8 HP od wroga leczy najbardziej rannego sojusznika w 15 m. 2 Y za strzał.",
            Uruz => "Grawitacyjne pchnięcie co 5 s odrzuca wrogów bliżej niż 5 m. 2 Y za pchnięcie.",
            _ => null
        };
    }

    /// <summary>Opis do Księgi: rodzaj runy, opis i wytwarzanie; null dla nieznanej runy.</summary>
    internal static string BookLine(int rune)
    {
        // Unknown ids return null before DescOf is reached, so no half-built text is produced.
        if (Find(rune) == null)
        {
            return null;
        }

        // IsSupport picks the opening phrase; Dagaz, for example, yields text starting with "Runa
        // wsparcia", as SelfTest checks.
        return (IsSupport(rune) ? "Runa wsparcia kamienia strażniczego. " : "Runa bojowa kamienia strażniczego. ")
            + DescOf(rune) + " Wytwarzanie: Krąg runiczny (Tworzenie + Zaklinanie) → kamień z Mocą, potem młotek.";
    }

    internal static bool IsSupport(int rune)
    {
        // Unknown runes count as not support.
        Gun g = Find(rune);
        return g != null && g.Support;
    }
    internal static bool Valid(int rune)
    {
        return Find(rune) != null;
    }

    /// <summary>Co gra uznaje za sojusznika wsparcia (żywy gracz; przy PvP tylko zaufany).</summary>
    internal static bool Friendly(bool player, bool dead, bool pvp, bool trusted)
    {
        // A living player always counts outside PvP; with PvP on, only a trusted one does; dead
        // players and non-players never count.
        return player && !dead && (!pvp || trusted);
    }

    /// <summary>Y/s wsparcia za jeden kamień: gracze w zasięgu; Berkano tylko, gdy ktoś leczony.</summary>
    internal static float SupportDrain(Gun g, int playersInRange, int woundedInRange)
    {
        if (g == null || !g.Support)
        {
            return 0f;
        }

        // Berkano charges per wounded ally, every other support rune per ally in range; negative
        // counts clamp to 0. Example: Eihwaz with 3 players gives 0.05 × 3 = 0.15 Y/s, and Berkano
        // with 3 players of whom 2 are wounded gives 0.1 × 2 = 0.2.
        return g.Upkeep * Math.Max(0, g.Rune == Berkano ? woundedInRange : playersInRange);
    }

    internal static Gun Find(int rune)
    {
        // Linear scan over the profiles; the first match wins, and all rune ids in Guns are
        // distinct.
        foreach (Gun g in Guns)
        {
            if (g.Rune == rune)
            {
                return g;
            }
        }

        return null;
    }

    /// <summary>Naudiz/Uruz nie spawnują pocisku - efekt bezpośredni.</summary>
    internal static bool IsSpecialCombat(Gun g)
    {
        // Detection goes by the Status string, not the rune id; both matching profiles also carry
        // an empty Prefab.
        return g != null && (g.Status == "naudiz" || g.Status == "uruz_push");
    }

    internal static bool NeedsProjectile(Gun g)
    {
        // Null, support and the two special profiles all give false, leaving only
        // projectile-spawning combat runes.
        return g != null && !g.Support && !IsSpecialCombat(g);
    }

    /// <summary>Najciężej ranny z tablic hp/max (max&gt;0); -1 gdy nikt nie potrzebuje leczenia.</summary>
    internal static int PickMostWounded(float[] hp, float[] max)
    {
        // Empty or mismatched arrays give -1 instead of indexing out of range.
        if (hp == null || max == null || hp.Length == 0 || hp.Length != max.Length)
        {
            return -1;
        }

        int best = -1;
        // Starts above any fraction a wounded entry can have, so the first wounded entry wins its
        // comparison.
        float bestFrac = 2f;
        for (int i = 0; i < hp.Length; i++)
        {
            // Skips entries with no usable max and entries within 0.01 of full, so rounding noise
            // is not treated as a wound.
            if (max[i] <= 0.001f || hp[i] >= max[i] - 0.01f)
            {
                continue;
            }

            // Example: hp {50, 10, 80} over max 100 gives 0.5, 0.1 and 0.8, so index 1 is picked;
            // on equal fractions the strict comparison keeps the earlier index.
            float frac = hp[i] / max[i];
            if (frac < bestFrac)
            {
                bestFrac = frac;
                best = i;
            }
        }

        return best;
    }

    /// <summary>Siła pchnięcia Uruz: 100; na bossie 25%.</summary>
    internal static float UruzPushFor(bool boss)
    {
        // Example: a boss gets 100 × 0.25 = 25, anything else gets 100.
        return UruzPushForce * (boss ? UruzBossPushMul : 1f);
    }

    /// <summary>Uruz: koszt tylko gdy wróg jest w zasięgu.</summary>
    internal static bool UruzShouldPay(int hostilesInRange)
    {
        return hostilesInRange > 0;
    }

    /// <summary>Naudiz: leczenie celu innego niż lokalny gracz idzie przez RPC.</summary>
    internal static bool NaudizHealNeedsRpc(bool targetIsLocalPlayer)
    {
        return !targetIsLocalPlayer;
    }

    /// <summary>Uruz: pchnięcie przez obrażenia (Damage).</summary>
    internal static bool UruzPushViaDamage
    {
        get { return true; }
    }

    /// <summary>Klasyfikacja celu.</summary>
    internal static Kind Classify(bool dead, bool player, bool tamed, bool summon, bool boss,
        string faction, bool alwaysHostile)
    {
        // The checks run in fixed priority and the first true flag decides: a tamed creature with
        // alwaysHostile set is still Tamed, and a dead boss is Dead.
        if (dead)
        {
            return Kind.Dead;
        }

        if (player)
        {
            return Kind.Player;
        }

        if (tamed)
        {
            return Kind.Tamed;
        }

        if (summon)
        {
            return Kind.Summon;
        }

        // A faction string of "Boss" counts as a boss even when the boss flag is false.
        if (boss || faction == "Boss")
        {
            return Kind.Boss;
        }

        // alwaysHostile overrides a neutral faction, but only after players, tamed creatures,
        // summons and bosses are ruled out.
        if (alwaysHostile)
        {
            return Kind.Hostile;
        }

        if (IsNeutralFaction(faction))
        {
            return Kind.Neutral;
        }

        // Any faction not on the neutral list, such as ForestMonsters or Undead, falls through to
        // Hostile.
        return Kind.Hostile;
    }

    internal static bool IsNeutralFaction(string f)
    {
        // A null faction counts as neutral, so a creature without faction data is shot only if
        // alwaysHostile is set.
        return f == null || f == "AnimalsVeg" || f == "Dverger" || f == "Players" || f == "PlayerSpawned";
    }

    /// <summary>Tylko wrogie potwory (i boss) - sojusznicy i wszystko neutralne jest nietykalne.</summary>
    internal static bool Shoots(Kind k)
    {
        // Together with Classify this is the whole targeting rule: every other Kind, None
        // included, is never shot.
        return k == Kind.Hostile || k == Kind.Boss;
    }

    internal static bool BlocksAccess(bool enabled, bool hasGun)
    {
        // Access is blocked only when the stone is enabled and carries no rune.
        return enabled && !hasGun;
    }
    /// <summary>Etap 1..3 → limit Zapasu 100×N (poza zakresem przycięty do 1..3).</summary>
    internal static float Capacity(int stage)
    {
        // Example: stage 2 gives 200; 0 or a negative stage clamps to 1 and gives 100; stage 9
        // clamps to 3 and gives 300.
        return 100f * Math.Max(1, Math.Min(3, stage));
    }

    /// <summary>Etap wg czasu przytrzymania: poniżej EngraveHold 0, potem co StageHold +1, najwyżej 3.</summary>
    internal static int StageAt(float held)
    {
        if (held < EngraveHold)
        {
            return 0;
        }

        // Example: holding 1.7 s gives (1.7 − 0.6) / 1.0 = 1.1, truncated to 1, plus 1 = stage 2.
        // Exactly 0.6 s already gives stage 1, and 9 s would give 9, capped to 3.
        return Math.Min(3, 1 + (int)((held - EngraveHold) / StageHold));
    }

    /// <summary>Koszt Zapasu za ZAP 1..3: 10 × N.</summary>
    internal static float EngraveCost(int stage)
    {
        // The stage clamps to 0..3, so stage 0 or a negative stage costs nothing; stage 2 costs
        // 20.
        return StageCost * Math.Max(0, Math.Min(3, stage));
    }
    /// <summary>Zasięg = mniejszy z promienia runy i promienia kamienia.</summary>
    internal static float Range(Gun g, float wardRadius)
    {
        // Example: Kenaz (25 m) on a stone of radius 20 gets 20, and on radius 32 it stays 25; a
        // null profile yields 0.
        return g == null ? 0f : Math.Min(g.Range, wardRadius);
    }

    /// <summary>Ostudzenie: -8/s, nie poniżej 0.</summary>
    internal static float Cool(float heat, float dt)
    {
        // Negative dt counts as 0, so heat never rises here; 100 heat after 1 s becomes 92.
        return Math.Max(0f, heat - CoolPerSec * Math.Max(0f, dt));
    }

    internal static bool Overheats(float heat)
    {
        // Inclusive bound: exactly 100 already overheats, 99 does not.
        return heat >= HeatMax;
    }

    /// <summary>Skan celów: ktoś blisko = co 1 s, inaczej co 10 s.</summary>
    internal static float ScanEvery(bool someoneNear)
    {
        return someoneNear ? ScanNear : ScanFar;
    }

    /// <summary>Strzał: włączony kamień + Zapas, odnowienie runy i ostudzenie z przegrzania.</summary>
    internal static bool CanFire(Gun g, bool enabled, float zapas, double now, double next, double overheatUntil)
    {
        // Every gate must pass at once, and the time checks are inclusive, so firing is allowed at
        // the instant now equals next or overheatUntil. For Kenaz (cost 3), 3 Zapas passes and 2
        // fails.
        return g != null && enabled && zapas >= g.Cost && now >= next && now >= overheatUntil;
    }

    internal static float BlindFor(bool boss)
    {
        return boss ? BossBlindSec : BlindSec;
    }
    /// <summary>Limit 2 w całym świecie per gracz; przy globalnym skanie 999 = refuse.</summary>
    internal static bool UnderLimit(int ownedElsewhere)
    {
        // The 999 that MagiaWardGunRegistry returns on a failed scan is far above the limit, so a
        // scan error refuses placement.
        return ownedElsewhere < MaxPerPlayer;
    }

    /// <summary>
    /// Results of pressing or holding E on a stone; OnHold only ever returns Toggle or Pour.
    /// </summary>
    internal enum Engrave
    {
        Toggle,
        New,
        Replace,
        Pour
    }

    /// <summary>
    /// Target classes for Shoots; Classify never produces None.
    /// </summary>
    internal enum Kind
    {
        None,
        Dead,
        Player,
        Tamed,
        Summon,
        Neutral,
        Hostile,
        Boss
    }

    /// <summary>Krótkie E = przełącz; przytrzymaj E = wlew (bez runy na kamieniu = przełącz).</summary>
    internal static Engrave OnHold(float held, int curRune, int bookRune)
    {
        // A short press toggles whatever runes are involved.
        if (held < EngraveHold)
        {
            return Engrave.Toggle;
        }

        // A negative current rune means the stone has no rune, so even a long hold only toggles.
        if (curRune < 0)
        {
            return Engrave.Toggle;
        }

        // Any engraved rune leads to Pour whether or not it matches bookRune; current 5 with book
        // 8 still pours.
        return Engrave.Pour;
    }

    /// <summary>Wlew tylko przy kamieniu z Mocą, z uprawnieniem, żywy, poza budowaniem i menu.</summary>
    internal static bool MayPour(bool hasGun, bool permitted, bool dead, bool building, bool menu)
    {
        // Every flag must be in its allowing state; build mode alone, for example, refuses.
        return hasGun && permitted && !dead && !building && !menu;
    }

    /// <summary>Wlew akceptuje każdą ważną runę.</summary>
    internal static bool PourOkForRune(int rune)
    {
        // Every profile in Guns is valid, so pouring is allowed for all 14 runes, support runes
        // included.
        return Valid(rune);
    }
    internal static string HoverMoc(Gun g, float zapas, float cap)
    {
        // A missing or near-zero capacity falls back to 300, the stage-3 capacity; SelfTest
        // expects "Moc Strażnika: Wunjo • Zapas 83/300 Y" for Wunjo at 83 of 300.
        return g == null ? "" : MagiaWardStoneRules.HoverMoc(g.Name, zapas, cap > 0.001f ? cap : 300f);
    }

    internal static string HoverHint
    {
        get { return "[E] włącz  [przytrzymaj E] ładuj"; }
    }

    /// <summary>Hover/podgląd: "Moc Strażnika: {runa} • {koszt Y}/strzał" (bojowe; Upkeep dla wsparcia)</summary>
    internal static string Preview(Gun g, float zapas, float cap)
    {
        if (g == null)
        {
            return "";
        }

        // Invariant culture keeps numbers free of locale separators; the decimal comma is added
        // explicitly below.
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Zapas and capacity are truncated by the int cast, so 140.9 shows as 140.
        string head = "Moc Strażnika: " + g.Name + " • " + "Zapas " + ((int)zapas).ToString(inv) + "/"
            + ((int)cap).ToString(inv) + " Y" + " • ";
        if (!g.Support)
        {
            // Combat runes show the per-shot cost; Kenaz at 140 of 200 gives "Moc Strażnika: Kenaz
            // • Zapas 140/200 Y • 3 Y/strzał".
            return head + ((int)g.Cost).ToString(inv) + " Y/strzał";
        }

        // Upkeep shows at most two decimals with a comma, so 0.05 becomes "0,05" and 0.1 becomes
        // "0,1"; Berkano's suffix says it is paid only while healing.
        return head + g.Upkeep.ToString("0.0#", inv).Replace('.', ',')
            + (g.Rune == Berkano ? " Y/s podczas leczenia" : " Y/s na gracza");
    }

    /// <summary>Samosprawdzenie reguł; detail = "ok" albo lista nieudanych sprawdzeń.</summary>
    internal static bool SelfTest(out string detail)
    {
        // Every Check runs regardless of earlier failures, and the names of the failing ones are
        // collected.
        var fails = new List<string>();

        void Check(bool ok, string name)
        {
            if (!ok)
            {
                fails.Add(name);
            }
        }

        // Besides this total, the loop below counts support and combat profiles and records any
        // profile with an empty description.
        Check(Guns.Length == 14, "14 run (9 bojowych, 5 wsparcia)");

        int supportCount = 0;
        int combatCount = 0;
        foreach (Gun gun in Guns)
        {
            if (gun.Support)
            {
                supportCount++;
            }
            else
            {
                combatCount++;
            }

            if (string.IsNullOrEmpty(DescOf(gun.Rune)))
            {
                fails.Add("opis " + gun.Name);
            }
        }

        // Fehu0 must be invalid, while Dagaz, Naudiz and Uruz must be valid.
        Check(supportCount == 5 && combatCount == 9
            && IsSupport(Berkano) && !IsSupport(Kenaz) && !IsSupport(Naudiz)
            && !Valid(Fehu0) && Valid(Dagaz) && Valid(Naudiz) && Valid(Uruz),
            "5 wsparcia + Naudiz/Uruz bojowe");
        // Expected drains: Eihwaz gives 0 with no players and 0.15 with three; Berkano gives 0
        // with no wounded and 0.2 with two; Kenaz always gives 0.
        Check(SupportDrain(Find(Eihwaz), 0, 0) == 0f
            && Math.Abs(SupportDrain(Find(Eihwaz), 3, 0) - 0.15f) < 1e-05f
            && SupportDrain(Find(Berkano), 3, 0) == 0f
            && Math.Abs(SupportDrain(Find(Berkano), 3, 2) - 0.2f) < 1e-05f
            && SupportDrain(Find(Kenaz), 3, 3) == 0f,
            "wsparcie: 0 Y bez graczy, Eihwaz 0,05/gracz, Berkano 0,1 tylko rannym");
        Check(Friendly(true, false, false, false) && Friendly(true, false, true, true)
            && !Friendly(true, false, true, false) && !Friendly(false, false, false, true)
            && !Friendly(true, true, false, true),
            "sojusznik: gracz (PvP tylko zaufany)");
        Check(BookLine(Kenaz) != null && BookLine(Fehu0) == null && BookLine(Dagaz).StartsWith("Runa wsparcia")
            && Array.IndexOf(DagazStatuses, "Rested") < 0 && DagazStatuses.Length == 4,
            "Dagaz bez Wypoczęcia/jedzenia");
        Check(Preview(Find(Berkano), 50f, 100f) == "Moc Strażnika: Berkano • Zapas 50/100 Y • 0,1 Y/s podczas leczenia"
            && Preview(Find(Eihwaz), 1f, 100f).EndsWith("0,05 Y/s na gracza"),
            "podgląd wsparcia");
        // Player-facing lists and instructions must not contain the word działko in any letter
        // case.
        Check(ListLine.IndexOf("działko", StringComparison.OrdinalIgnoreCase) < 0
            && HowTo.IndexOf("działko", StringComparison.OrdinalIgnoreCase) < 0,
            "bez słowa dz-iałko");

        // Pins selected profile numbers, so an edit to Guns that changes them shows up as a named
        // failure.
        Gun kenaz = Find(Kenaz);
        Check(kenaz != null && kenaz.Fire == 20f && kenaz.Blunt == 10f && kenaz.Cooldown == 3f && kenaz.Range == 25f
            && kenaz.Cost == 3f && kenaz.Heat == 25f && kenaz.Splash == 2.5f, "Kenaz");
        Gun thurisaz = Find(Thurisaz);
        Check(thurisaz != null && thurisaz.Count == 3 && thurisaz.Pierce == 10f && thurisaz.Heat == 20f, "Thurisaz");
        Gun hagalaz = Find(Hagalaz);
        Check(hagalaz != null && hagalaz.Count == 5 && hagalaz.Heat == 35f && hagalaz.Cost == 5f && hagalaz.DropHeight == 8f, "Hagalaz");
        Gun sowilo = Find(Sowilo);
        Check(sowilo != null && sowilo.Fire + sowilo.Frost + sowilo.Blunt + sowilo.Pierce + sowilo.Poison == 0f
            && sowilo.Status == "blind", "Sowilo bez obrażeń");

        Check(BlindFor(true) == 1f && BlindFor(false) == 4f, "oślepienie 4 s / boss 1 s");
        // Each case below checks that one class is never shot; the dead case uses a hostile
        // faction to show that death still wins.
        Check(!Shoots(Classify(false, true, false, false, false, "Players", false)), "gracz nigdy");
        Check(!Shoots(Classify(false, false, true, false, false, "ForestMonsters", true)), "oswojone nigdy");
        Check(!Shoots(Classify(false, false, false, true, false, "ForestMonsters", false)), "przywołańce nigdy");
        Check(!Shoots(Classify(false, false, false, false, false, "AnimalsVeg", false)), "jeleń nigdy");
        Check(!Shoots(Classify(false, false, false, false, false, "Dverger", false)), "Dvergr nigdy");
        Check(!Shoots(Classify(true, false, false, false, false, "Undead", false)), "martwy nigdy");
        Check(Shoots(Classify(false, false, false, false, false, "ForestMonsters", false))
            && Shoots(Classify(false, false, false, false, false, "Undead", false)), "wrogie potwory tak");
        Check(Classify(false, false, false, false, true, "Boss", false) == Kind.Boss && Shoots(Kind.Boss), "boss tak");
        Check(BlocksAccess(true, false) && !BlocksAccess(true, true) && !BlocksAccess(false, false),
            "dostęp: kamień z Mocą nie blokuje");
        // Covers capacity, stage and cost, including clamping at the top end.
        Check(Capacity(1) == 100f && Capacity(2) == 200f && Capacity(3) == 300f && Capacity(9) == 300f, "Zapas 100/200/300");
        Check(StageAt(0.5f) == 0 && StageAt(EngraveHold) == 1 && StageAt(1.7f) == 2 && StageAt(9f) == 3
            && EngraveCost(3) == 30f, "etapy 10/20/30 Y");
        Check(Range(kenaz, 20f) == 20f && Range(kenaz, 32f) == 25f, "zasięg ≤ promień");
        Check(Cool(100f, 1f) == 92f && Overheats(100f) && !Overheats(99f), "ciepło");
        Check(ScanEvery(true) == 1f && ScanEvery(false) == 10f, "skan 1/10 s, 0 Y/s w spoczynku");
        // Each negative case changes one CanFire input: disabled, only 2 Zapas, cooldown until 6,
        // or overheated until 6.
        Check(CanFire(kenaz, true, 3f, 5d, 5d, 0d) && !CanFire(kenaz, false, 3f, 5d, 5d, 0d)
            && !CanFire(kenaz, true, 2f, 5d, 5d, 0d) && !CanFire(kenaz, true, 3f, 5d, 6d, 0d)
            && !CanFire(kenaz, true, 3f, 5d, 5d, 6d),
            "strzał tylko włączony, z Zapasem, po odnowieniu i ostygnięciu");
        Check(UnderLimit(1) && !UnderLimit(2), "2 kamienie z Mocą na gracza");
        Check(OnHold(0.3f, 8, 8) == Engrave.Toggle && OnHold(0.7f, -1, 8) == Engrave.Toggle
            && OnHold(0.7f, 8, 8) == Engrave.Pour && OnHold(0.7f, 5, 8) == Engrave.Pour,
            "617: krótkie E / przytrzymaj = wlew (bez wyrycia)");
        Check(MayPour(true, true, false, false, false) && !MayPour(false, true, false, false, false)
            && !MayPour(true, false, false, false, false) && !MayPour(true, true, true, false, false)
            && !MayPour(true, true, false, true, false) && !MayPour(true, true, false, false, true),
            "621 MayPour jak słup (bez Księgi/bańki)");

        // Every profile in Guns must pass PourOkForRune.
        bool allPour = true;
        foreach (Gun gun in Guns)
        {
            if (!PourOkForRune(gun.Rune))
            {
                allPour = false;
            }
        }

        Check(allPour && PourOkForRune(Wunjo) && PourOkForRune(Kenaz) && PourOkForRune(Naudiz) && Guns.Length == 14,
            "621 wlew dla wszystkich 14 run (Wunjo=wsparcie też)");
        Check(Preview(kenaz, 140f, 200f) == "Moc Strażnika: Kenaz • Zapas 140/200 Y • 3 Y/strzał", "podgląd");
        Check(HoverMoc(Find(Wunjo), 83f, 300f) == "Moc Strażnika: Wunjo • Zapas 83/300 Y" && HoverHint.Contains("ładuj"),
            "617 hover krótki");
        Check(DescOf(Wunjo).Contains("+2 komfortu") && BookLine(Wunjo).Contains("Krąg runiczny"),
            "617 Wunjo komfort + wytwarzanie");
        // This also exercises MagiaWardStoneRules.GlyphFade, so a change there can fail this
        // self-test.
        Check(MagiaWardStoneRules.GlyphFade(true, true, 1f) == 1f && MagiaWardStoneRules.GlyphFade(true, true, 0f) == 0f,
            "617 glyph bez pękania – fade z Zapasu");
        Check(IsSpecialCombat(Find(Naudiz)) && IsSpecialCombat(Find(Uruz)) && !IsSpecialCombat(Find(Kenaz))
            && !NeedsProjectile(Find(Naudiz)) && NeedsProjectile(Find(Kenaz)), "619 special vs pocisk");
        Check(Find(Naudiz).Cooldown == 3f && Find(Naudiz).Cost == 2f && Math.Abs(NaudizSteal - 8f) < 0.0001f,
            "619 Naudiz liczby");
        Check(Find(Uruz).Cooldown == 5f && Find(Uruz).Cost == 2f && Find(Uruz).Range == 5f
            && Math.Abs(UruzPushFor(false) - 100f) < 0.0001f && Math.Abs(UruzPushFor(true) - 25f) < 0.0001f,
            "619 Uruz push/boss");
        Check(PickMostWounded(new[] { 50f, 10f, 80f }, new[] { 100f, 100f, 100f }) == 1
            && PickMostWounded(new[] { 100f, 100f }, new[] { 100f, 100f }) == -1, "619 most wounded");
        Check(UruzShouldPay(1) && !UruzShouldPay(0), "619 Uruz koszt tylko przy wrogu");
        Check(DescOf(Naudiz).Contains("8 HP") && DescOf(Uruz).Contains("5 m")
            && DescOf(Naudiz).IndexOf("działko", StringComparison.OrdinalIgnoreCase) < 0, "619 opisy PL");
        Check(ListLine.Contains("Naudiz") && ListLine.Contains("Uruz") && BookLine(Naudiz).Contains("Krąg runiczny"),
            "619 lista + Księga");
        Check(NaudizHealNeedsRpc(false) && !NaudizHealNeedsRpc(true) && UruzPushViaDamage,
            "620 Naudiz heal RPC + Uruz Damage");

        // Success gives "ok"; otherwise the failed check names are joined with commas.
        detail = fails.Count == 0 ? "ok" : string.Join(", ", fails);
        return fails.Count == 0;
    }

    /// <summary>
    /// Status names that Dagaz clears; SelfTest requires exactly four of them and no Rested.
    /// </summary>
    internal static readonly string[] DagazStatuses = { "Poison", "Burning", "Frost", "Wet" };

    /// <summary>Profile run MVP.</summary>
    internal static readonly Gun[] Guns =
    {
        new Gun { Rune = Kenaz, Name = "Kenaz", Prefab = "staff_fireball_projectile", Fx = "sfx_staff_fireball_launch",
            Fire = 20, Blunt = 10, Count = 1, Cooldown = 3, Range = 25, Cost = 3, Heat = 25, Speed = 25, Splash = 2.5f },
        new Gun { Rune = Isaz, Name = "Isaz", Prefab = "staff_iceshard_projectile", Fx = "sfx_frost_cast",
            Frost = 12, Pierce = 8, Count = 1, Cooldown = 2, Range = 30, Cost = 2, Heat = 15, Speed = 35, Status = "isaz" },
        new Gun { Rune = Thurisaz, Name = "Thurisaz", Prefab = "Turret_projectile", Fx = "sfx_turret_fire",
            Pierce = 10, Count = 3, Spread = 0.35f, Cooldown = 4, Range = 20, Cost = 3, Heat = 20, Speed = 40 },
        new Gun { Rune = Sowilo, Name = "Sowilo", Prefab = "staff_lightning_projectile", Fx = "fx_guardstone_activate",
            Count = 1, Cooldown = 6, Range = 20, Cost = 2, Heat = 15, Speed = 40, Status = "blind" },
        new Gun { Rune = Hagalaz, Name = "Hagalaz", Prefab = "frysling_snowball_projectile", Fx = "sfx_frost_cast",
            Blunt = 6, Frost = 6, Count = 5, Spread = 1.5f, Cooldown = 8, Range = 24, Cost = 5, Heat = 35, Speed = 15, DropHeight = 8 },
        new Gun { Rune = Laguz, Name = "Laguz", Prefab = "DvergerStaffIce_projectile", Fx = "sfx_frost_cast",
            Frost = 8, Count = 1, Cooldown = 4, Range = 12, Cost = 2, Heat = 15, Speed = 30, Push = 100 },
        new Gun { Rune = Tiwaz, Name = "Tiwaz", Prefab = "blobtar_projectile_tarball", Fx = "sfx_tar_hit",
            Poison = 5, Count = 1, Cooldown = 5, Range = 22, Cost = 2, Heat = 15, Speed = 20, Status = "tar" },
        new Gun { Rune = Naudiz, Name = "Naudiz", Prefab = "", Fx = "fx_guardstone_activate",
            Count = 1, Cooldown = 3, Range = 20, Cost = 2, Heat = 15, Speed = 1, Status = "naudiz" },
        new Gun { Rune = Uruz, Name = "Uruz", Prefab = "", Fx = "fx_guardstone_activate",
            Count = 1, Cooldown = 5, Range = 5, Cost = 2, Heat = 15, Speed = 1, Push = 100, Status = "uruz_push" },
        new Gun { Rune = Eihwaz, Name = "Eihwaz", Support = true, Upkeep = 0.05f, Range = SupportRadius },
        new Gun { Rune = Berkano, Name = "Berkano", Support = true, Upkeep = 0.1f, Range = SupportRadius },
        new Gun { Rune = Algiz, Name = "Algiz", Support = true, Upkeep = 0.05f, Range = SupportRadius },
        new Gun { Rune = Wunjo, Name = "Wunjo", Support = true, Upkeep = 0.05f, Range = SupportRadius },
        new Gun { Rune = Dagaz, Name = "Dagaz", Support = true, Upkeep = 0.05f, Range = SupportRadius }
    };

    /// <summary>
    /// One rune profile. Combat entries set damage values, Count, Cooldown, Range, Cost and Heat.
    /// Support entries set only Support, Upkeep and Range and leave every combat field at zero.
    /// </summary>
    internal sealed class Gun
    {
        internal int Rune;
        internal string Name;
        internal string Prefab;
        internal string Fx;
        internal float Fire, Frost, Blunt, Pierce, Poison;
        internal int Count;
        internal float Spread;
        internal float Cooldown;
        /// <summary>
        /// Range() clamps this to the stone radius before use.
        /// </summary>
        internal float Range;
        /// <summary>
        /// CanFire requires at least this much Zapas; the comparison is inclusive.
        /// </summary>
        internal float Cost;
        internal float Heat;
        internal float Speed;
        internal float Splash;
        internal float Push;
        internal float DropHeight;
        /// <summary>
        /// IsSpecialCombat matches on this string, so these values change how a profile is handled.
        /// </summary>
        internal string Status;
        internal bool Support;
        /// <summary>
        /// SupportDrain multiplies this by the player or wounded count.
        /// </summary>
        internal float Upkeep;
    }
}
