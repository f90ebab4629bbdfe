/*
 * Side-effect-free rules for the Raidho jump and hang, the Othala sphere, Berkano health and the
 * Ingwaz stone sign, with their defaults and config key names. JumpBlock turns state flags into a
 * reason code, or null when jumping is allowed. JumpDest filters anchors by distance and
 * ownership, and JumpCharge gives the charge left after a jump. The sphere methods separately
 * decide who is blocked, whether a point lies inside, how far to push out and what it costs per
 * second. SelfTest checks fixed cases and returns false with a message at the first mismatch.
 */
using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// .598 Magia: Przeskok Raidho, Zawieszenie Raidho, Sfera Othala, Berkano +30,
    /// Ingwaz kamień bez kamieniarza. Pure-логика + klucze + SelfTest.
    /// </summary>
    internal static class MagiaRules598
    {
        // Przeskok Raidho
        public const float DefJumpMinCharge = 50f;
        /// <summary>
        /// JumpDest uses &gt;=, so an anchor exactly 30 m away is allowed: 31 passes and 29 fails.
        /// </summary>
        public const float JumpNearMeters = 30f;
        /// <summary>
        /// By default, only the player's own anchors are valid jump destinations.
        /// </summary>
        public const bool DefJumpOthers = false;

        public const string JumpMinChargeKey = "RaidhoAmuletPrzeskokLadunekV1";
        public const string JumpOthersKey = "RaidhoAmuletPrzeskokCudzeKotwiceV1";

        /// <summary>Skok możliwy od progu, ale naraz zabiera wszystko.</summary>
        public static bool JumpReady(float charge, float min)
            => charge >= Math.Max(0f, min) - 0.001f && charge > 0f;

        /// <summary>Ładunek po skoku: zawsze zero.</summary>
        public static float JumpCharge(float charge) => 0f;

        /// <summary>Cel skoku: nie bliżej niż próg i własny (cudze tylko za klucz).</summary>
        public static bool JumpDest(float distance, float near, bool own, bool others)
            => distance >= near && (own || others);

        /// <summary>Dlaczego skoku nie ma, null gdy jest.</summary>
        public static string JumpBlock(bool ready, bool combat, bool teleportable,
            bool noPortals, bool dead, int dests)
        {
            // The order of checks decides which single reason is reported: dead first, then
            // charge, combat, ore, portals and destinations. A target with no charge that is also
            // in combat therefore reports "charge".
            if (dead) return "dead";
            if (!ready) return "charge";
            if (combat) return "combat";
            if (!teleportable) return "ore";
            if (noPortals) return "noportals";
            // Zero or negative destinations give "nodest". Null is the only result that allows the
            // jump.
            return dests > 0 ? null : "nodest";
        }

        // Zawieszenie Raidho
        public const float DefHangChance = 0.15f;
        /// <summary>
        /// The hang chance is a fraction (15%), the height is in metres, and the other two values
        /// are in seconds.
        /// </summary>
        public const float DefHangSeconds = 2f;
        public const float DefHangCooldown = 8f;
        public const float DefHangHeight = 1.5f;
        /// <summary>
        /// HangVel multiplies the height error by 4 and clamps the result to ±4. From y 0 toward
        /// 1.5 it gives 6, clamped to 4. From 1.4 it gives 0.4. From 5 it gives −14, clamped to −4.
        /// </summary>
        public const float HangSpeedMax = 4f;

        public const string HangChanceKey = "RaidhoBronZawieszenieSzansaProcentV1";
        public const string HangSecondsKey = "RaidhoBronZawieszenieSekundyV1";
        public const string HangCooldownKey = "RaidhoBronZawieszenieOdnowienieV1";
        public const string HangHeightKey = "RaidhoBronZawieszenieWysokoscV1";
        public const string HangSE = "MR_ZawieszenieRaidho";

        /// <summary>Unosi się wróg, nie boss, nie gracz, nie oswojony, nie latający.</summary>
        public static bool HangTarget(bool dead, bool boss, bool player, bool tamed, bool flying)
            => !dead && !boss && !player && !tamed && !flying;

        /// <summary>Gotowe, gdy minęło odnowienie.</summary>
        public static bool HangReady(float readyAt, float now) => now >= readyAt;

        /// <summary>Pionowa prędkość: miękko do celu, ograniczona.</summary>
        public static float HangVel(float y, float targetY)
            => Math.Max(-HangSpeedMax, Math.Min(HangSpeedMax, (targetY - y) * 4f));

        // Sfera Othala
        public const string SphereLoadId = "utrzymanie:othala-sfera";
        /// <summary>
        /// SpherePushTo adds this margin to the radius: for r 4, the push-out target is 4.4.
        /// </summary>
        public const float SphereMargin = 0.4f;
        public const float DefSphereRate = 0.5f;
        /// <summary>
        /// SphereRate caps each sphere's rate at 20 before multiplying by the count, so one sphere
        /// at 99 costs 20.
        /// </summary>
        public const float SphereRateMax = 20f;
        public const bool DefSphereOn = true;
        public const bool DefSphereBosses = false;
        public const string SphereOnKey = "OthalaSferaWlaczonaV1";
        public const string SphereRateKey = "OthalaSferaYnaSekundeV1";
        public const string SphereBossKey = "OthalaSferaZatrzymujeBossyV1";

        /// <summary>Sfera zatrzymuje żywych, którzy nie są graczem, oswojonym ani z frakcji gracza;
        /// bossów tylko za kluczem.</summary>
        public static bool SphereBlocks(bool dead, bool player, bool tamed,
            bool playerFaction, bool boss, bool bossesToo)
            => !dead && !player && !tamed && !playerFaction && (!boss || bossesToo);

        /// <summary>Wewnątrz bańki spłaszczonej w pionie.</summary>
        public static bool SphereInside(float dx, float dy, float dz, float r)
        {
            // Scaling dy by 0.35 makes the sphere reach r / 0.35 vertically: for r 4 that is about
            // 11.4, so dy 10 lies inside and dy 12 outside. The strict < leaves the boundary
            // outside.
            float v = dy * 0.35f;
            return dx * dx + v * v + dz * dz < r * r;
        }

        /// <summary>Wypychany poza granicę o margines, żeby nie wracać i nie dygotać.</summary>
        public static float SpherePushTo(float r) => Math.Max(0f, r) + SphereMargin;

        /// <summary>Koszt: liczba własnych baniek razy stawka, stawka z limitem.</summary>
        public static float SphereRate(int own, float per)
            => own > 0 ? own * Math.Max(0f, Math.Min(SphereRateMax, per)) : 0f;

        // Berkano
        public const float DefBerkanoHp = 30f;
        /// <summary>
        /// BerkanoHp clamps the configured health to the range 0..200 and returns 0 outside a
        /// building.
        /// </summary>
        public const float BerkanoHpMax = 200f;
        public const string BerkanoHpKey = "BerkanoKragZdrowieV1";

        /// <summary>Zdrowie na Berkanie rośnie tylko wewnątrz budowli.</summary>
        public static float BerkanoHp(bool inside, float hp)
            => inside ? Math.Max(0f, Math.Min(BerkanoHpMax, hp)) : 0f;

        /// <summary>Maksymalne zdrowie: jedzenie plus premie Uruz i Berkano.</summary>
        public static float MaxHp(float food, float uruz, float berkano)
            => food + Math.Max(0f, uruz) + Math.Max(0f, berkano);

        /// <summary>Stacja to kamieniarz.</summary>
        public static bool WantsStonecutter(string station)
            => !string.IsNullOrEmpty(station)
               && station.IndexOf("stonecutter", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Znak działa tylko włączony, dla elementu ze zwykłego kamienia z tej samej stacji kamieniarza.</summary>
        public static bool SignStone(bool on, string wanted, bool plainOnly, string pieceStation)
            => on && plainOnly && WantsStonecutter(wanted) && wanted == pieceStation;

        /// <summary>Autotest.</summary>
        public static bool SelfTest(out string detail)
        {
            // The tolerance covers float rounding in the HangVel and SphereInside results.
            Func<float, float, bool> close = (a, b) => Math.Abs(a - b) < 0.0001f;
            // JumpReady allows a charge 0.001 below the minimum, so 49.5 still fails. It also
            // requires a positive charge, so a zero minimum cannot allow a jump with no charge.
            if (!JumpReady(DefJumpMinCharge, DefJumpMinCharge) || JumpReady(49.5f, DefJumpMinCharge)
                || !JumpReady(BerkanoHpMax, DefJumpMinCharge) || JumpCharge(BerkanoHpMax) != 0f)
            { detail = "Przeskok: co najmniej 50 ładunku, zabiera cały"; return false; }
            // Foreign anchors pass only when the others flag is set, and distance alone is not
            // enough.
            if (!JumpDest(31f, 30f, true, false) || JumpDest(29f, 30f, true, false)
                || JumpDest(100f, 30f, false, false) || !JumpDest(100f, 30f, false, true))
            { detail = "Przeskok: własne kotwice dalej niż 30 m"; return false; }
            // Each case varies one flag from an allowed state, so the expected code shows which
            // check fires.
            if (JumpBlock(true, false, true, false, false, 2) != null
                || JumpBlock(false, false, true, false, false, 2) != "charge"
                || JumpBlock(true, true, true, false, false, 2) != "combat"
                || JumpBlock(true, false, false, false, false, 2) != "ore"
                || JumpBlock(true, false, true, true, false, 2) != "noportals"
                || JumpBlock(true, false, true, false, false, 0) != "nodest")
            { detail = "Przeskok: walka, ruda, NoPortals, brak kotwic"; return false; }
            // Each excluded class is tested on its own against an all-false case that must pass.
            if (!HangTarget(false, false, false, false, false)
                || HangTarget(false, true, false, false, false)
                || HangTarget(false, false, true, false, false)
                || HangTarget(false, false, false, true, false)
                || HangTarget(false, false, false, false, true))
            { detail = "Zawieszenie: bez bossów, graczy, oswojonych i latających"; return false; }
            // HangReady is inclusive: 7.8 against 7.9 is not ready, while exactly 8 is ready.
            if (!close(HangVel(0f, DefHangHeight), 4f) || !close(HangVel(1.4f, DefHangHeight), 0.4f)
                || !close(HangVel(5f, DefHangHeight), -4f)
                || HangReady(7.9f, 7.8f) || !HangReady(8f, 8f))
            { detail = "Zawieszenie: unoszenie do 1,5 m, raz na 8 s"; return false; }
            // Players, tamed creatures and the player's faction pass through the sphere. A boss is
            // blocked only when bossesToo is set.
            if (!SphereBlocks(false, false, false, false, false, false)
                || SphereBlocks(false, true, false, false, false, false)
                || SphereBlocks(false, false, true, false, false, false)
                || SphereBlocks(false, false, false, true, false, false)
                || SphereBlocks(false, false, false, false, true, false)
                || !SphereBlocks(false, false, false, false, true, true))
            { detail = "Sfera Othala: wróg i zwierzę nie, gracz, oswojony i przywołaniec tak, boss wg klucza"; return false; }
            // Horizontal 3 is inside r 4 and 4.5 is outside, while the vertical cases rely on the
            // 0.35 scaling.
            if (!SphereInside(3f, 0f, 0f, 4f) || SphereInside(4.5f, 0f, 0f, 4f)
                || !SphereInside(0f, 10f, 0f, 4f)
                || SphereInside(0f, 12f, 0f, 4f)
                || !close(SpherePushTo(4f), 4.4f))
            { detail = "Sfera Othala: kształt bańki i wypchnięcie 0,4 m za granicę"; return false; }
            // Two spheres at 0.5 cost 1 per second, and zero spheres cost nothing whatever the
            // rate.
            if (SphereRate(0, 0.5f) != 0f || !close(SphereRate(2, 0.5f), 1f) || SphereRate(1, 99f) != SphereRateMax)
            { detail = "Sfera Othala: 0,5 Y/s za bańkę"; return false; }
            // Food 100 plus Uruz 25 plus Berkano 30 gives 155. Negative bonuses would be floored
            // at zero by MaxHp.
            if (BerkanoHp(false, 30f) != 0f || !close(BerkanoHp(true, 30f), 30f)
                || !close(MaxHp(100f, 25f, BerkanoHp(true, 30f)), 155f))
            { detail = "Berkano +30 (z Uruz +25 razem +55)"; return false; }
            // WantsStonecutter matches "stonecutter" as a case-insensitive substring, but the
            // piece station must equal the wanted string exactly, and the plain-stone flag must be
            // set.
            if (!SignStone(true, "$piece_stonecutter", true, "$piece_stonecutter")
                || SignStone(false, "$piece_stonecutter", true, "$piece_stonecutter")
                || SignStone(true, "$piece_stonecutter", false, "$piece_stonecutter")
                || SignStone(true, "$piece_forge", true, "$piece_forge")
                || SignStone(true, "$piece_stonecutter", true, "$piece_workbench"))
            { detail = "Ingwaz: kamień bez kamieniarza tylko dla elementów ze zwykłego kamienia"; return false; }
            // This count must change together with the Keys array below.
            if (Keys.Length != 11) { detail = "11 kluczy"; return false; }
            detail = "Przeskok ≥50 ładunku (cały), kotwice > 30 m, Zawieszenie 15%/2 s/raz na 8 s/1,5 m, sfera Othala 0,5 Y/s, Berkano +30, Ingwaz kamień bez kamieniarza";
            return true;
        }

        /// <summary>
        /// The array is filled during type initialisation, before SelfTest can run, and
        /// SignStoneKey, declared below it, is a compile-time constant.
        /// </summary>
        public static readonly string[] Keys =
        {
            JumpMinChargeKey, JumpOthersKey,
            HangChanceKey, HangSecondsKey, HangCooldownKey, HangHeightKey,
            SphereOnKey, SphereRateKey, SphereBossKey,
            BerkanoHpKey,
            SignStoneKey,
        };

        /// <summary>
        /// The sign is on by default.
        /// </summary>
        public const string SignStoneKey = "IngwazZnakKamienBezKamieniarzaV1";
        public const bool DefSignStone = true;
    }
}
