using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Nowy "lekki rzut" (naciśnij + puść szybko, bez ładunku).
    /// 
    /// To czyste decyzje bez Unity i BepInEx poza konfiguracją. Dzięki temu
    /// <see cref="SelfTest"/> może je sprawdzić bez gry.
    /// </summary>
    internal static class LightThrowRules
    {
        internal const string OnKey = "LekkiRzutZLadunkuV1";
        /// <summary>
        /// Próg Thurisaza: 12 %. Stała — nie podlega konfiguracji.
        /// </summary>
        internal const float ThurisazMinCharge = 0.12f;
        /// <summary>
        /// Kenaz lekkiego rzutu: klucze konfiguracji bazy i dokładki na poziom.
        /// </summary>
        internal const string KenazLightBaseKey = "KenazLekkiUderzenieBazaV1";
        internal const string KenazLightPerLevelKey = "KenazLekkiUderzenieNaPoziomV1";
        internal const float KenazLightBaseDefault = 5f;
        internal const float KenazLightPerLevelDefault = 5f;
        /// <summary>Sufit uderzenia Kenaza: 200.</summary>
        internal const float KenazLightMax = 200f;

        internal const float QuickSeconds = 0.2f;

        /// <summary>
        /// Wpis działa tylko przy kluczu i poziomie zakresu ≥ progu.
        /// </summary>
        internal static bool Active(bool key, int scope, int scopeThreshold)
        {
            return key && scope >= scopeThreshold;
        }

        /// <summary>
        /// Rodzaj rzutu: bez wpisu lub nasycenia — dawny strzał; z nasyceniem
        /// — ładowany, gdy można strzelić, inaczej lekki.
        /// </summary>
        internal static LightKind Decide(bool active, bool sat, bool canFire)
        {
            // Charged needs all three flags; active and saturated without canFire gives Light; any
            // missing flag, even with canFire set, keeps the old shot.
            return active && sat && canFire
                ? LightKind.Charged
                : active && sat ? LightKind.Light : LightKind.Old;
        }

        /// <summary>
        /// Ładunku potrzebuje każdy rodzaj poza ładowanym.
        /// </summary>
        internal static bool NeedsCharge(LightKind k)
        {
            // Old and Light both require a charge to be present; only Charged can be thrown
            // without one.
            return k != LightKind.Charged;
        }

        /// <summary>
        /// Charged nie płaci ładunku. Lekki (Light) dzieli wymóg z ciężkim
        /// (Old).
        /// </summary>
        internal static bool SpendsCharge(LightKind k)
        {
            // Kept in step with NeedsCharge: every kind that requires a charge also spends it.
            return k != LightKind.Charged;
        }

        /// <summary>
        /// Ile "naładowania" niesie pocisk: Light — 0, reszta bez zmian.
        /// </summary>
        internal static float ShotCharge(LightKind k, float charge)
        {
            // A light throw carries no charge at all, so effects scaled by charge see 0 for it,
            // while Charged and Old pass the value through unchanged.
            return k == LightKind.Light ? 0f : charge;
        }

        /// <summary>
        /// Ładunek dla Thurisaza: Light dostaje progowe 0.12, Old — bez zmian,
        /// Charged — własny ładunek, gdy ≥ progu, inaczej (także NaN) progowe
        /// 0.12.
        /// </summary>
        internal static float ThurisazCharge(LightKind k, float charge)
        {
            switch (k)
            {
                case LightKind.Light: return ThurisazMinCharge;
                case LightKind.Old: return charge;
                // Charged uses its own charge only from 0.12 up; NaN fails the comparison and the
                // IsNaN check, so it falls to the 0.12 floor as well.
                default: return !Single.IsNaN(charge) && charge >= ThurisazMinCharge
                        ? charge : ThurisazMinCharge;
            }
        }

        /// <summary>
        /// Powódź ognia = base + perLevel×poziom.
        /// Poziom → min 1, max 4. Co złe (NaN/Infinity) → domyślne 5/5,
        /// ujemne liczby wpisu → 0, sufit 200.
        /// </summary>
        internal static float KenazLightImpact(int level, float rawBase,
            float rawPerLevel)
        {
            // The level is clamped to 1..4 before multiplying, so level 0 counts as 1 and level 9
            // as 4; with defaults that gives 10 and 25.
            int lv = level < 1 ? 1 : (level > 4 ? 4 : level);
            float b = CleanImpact(rawBase, KenazLightBaseDefault);
            float p = CleanImpact(rawPerLevel, KenazLightPerLevelDefault);
            // Each input is already capped at 200, but their sum can still exceed it, e.g. 150 +
            // 50×4 = 350, so the result is capped again.
            float v = b + p * lv;
            return v > KenazLightMax ? KenazLightMax : v;
        }

        private static float CleanImpact(float v, float def)
        {
            // Non-finite values take the default rather than 0, while negatives become 0 and
            // values above 200 become 200; with base -4 and per-level -1 at level 3 the impact is
            // 0.
            return Single.IsNaN(v) || Single.IsInfinity(v) ? def
                : (v < 0f ? 0f : (v > KenazLightMax ? KenazLightMax : v));
        }

        /// <summary>
        /// Nasycenie: podstawowa + extra, gdy podstawowa zdrowa i ≥ 0; extra
        /// złe (NaN, Infinity, ujemne) → liczy się sama podstawowa.
        /// Podstawowa zła (NaN, Infinity, ujemna) → 0.
        /// </summary>
        internal static float SaturationPower(float basic, float extra)
        {
            // A bad basic value discards even a good extra, giving 0; a bad extra only drops the
            // extra, so basic 3 with extra NaN gives 3.
            return !Good(basic) ? 0f : basic + (Good(extra) ? extra : 0f);
        }

        private static bool Good(float v)
        {
            return !Single.IsNaN(v) && !Single.IsInfinity(v) && v >= 0f;
        }

        internal static string Name(LightKind k)
        {
            switch (k)
            {
                case LightKind.Charged: return "rzut ładowany (bez ładunku)";
                case LightKind.Light: return "lekki rzut (1 ładunek, bez przepływu)";
                default: return "dawny strzał";
            }
        }

        /// <summary>Reguła zamknięta jak LimitRules.SelfTest: do detail.</summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            // Each check stops at the first failing rule and names it in detail; an empty detail
            // means all passed.
            bool ok = Active(true, 5, 5) && !Active(false, 5, 5)
                && !Active(true, 4, 5);
            if (!ok) { detail = "Active"; return false; }
            if (Decide(false, true, true) != LightKind.Old
                || Decide(true, false, false) != LightKind.Old
                || Decide(true, false, true) != LightKind.Old)
            { detail = "Decide Old"; return false; }
            if (Decide(true, true, false) != LightKind.Light
                || Decide(true, true, true) != LightKind.Charged)
            { detail = "Decide"; return false; }
            if (!NeedsCharge(LightKind.Old) || !NeedsCharge(LightKind.Light)
                || NeedsCharge(LightKind.Charged))
            { detail = "NeedsCharge"; return false; }
            if (!SpendsCharge(LightKind.Old) || !SpendsCharge(LightKind.Light)
                || SpendsCharge(LightKind.Charged))
            { detail = "SpendsCharge"; return false; }
            if (ShotCharge(LightKind.Light, 0.7f) != 0f
                || ShotCharge(LightKind.Charged, 0.7f) != 0.7f
                || ShotCharge(LightKind.Old, 0.7f) != 0.7f)
            { detail = "ShotCharge"; return false; }
            if (ThurisazCharge(LightKind.Old, 0f) != 0f
                || ThurisazCharge(LightKind.Light, 0.9f) != ThurisazMinCharge
                || ThurisazCharge(LightKind.Charged, 0f) != ThurisazMinCharge
                || ThurisazCharge(LightKind.Charged, 0.5f) != 0.5f
                || ThurisazCharge(LightKind.Charged, Single.NaN)
                   != ThurisazMinCharge)
            { detail = "ThurisazCharge"; return false; }
            if (KenazLightImpact(1, 5f, 5f) != 10f
                || KenazLightImpact(2, 5f, 5f) != 15f
                || KenazLightImpact(4, 5f, 5f) != 25f
                || KenazLightImpact(0, 5f, 5f) != 10f
                || KenazLightImpact(9, 5f, 5f) != 25f)
            { detail = "KenazLightImpact"; return false; }
            // NaN base and infinite per-level both fall back to 5, so level 1 still yields 5 + 5×1
            // = 10.
            if (KenazLightImpact(1, Single.NaN, Single.PositiveInfinity) != 10f
                || KenazLightImpact(3, -4f, -1f) != 0f
                || KenazLightImpact(4, 500f, 500f) != KenazLightMax)
            { detail = "KenazLightImpact clean"; return false; }
            return true;
        }
    }
}
