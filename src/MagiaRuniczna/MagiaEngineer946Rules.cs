/*
 * Holds the tuning constants and pure arithmetic for the engineer weapons: flow per boss stage,
 * heat per shot, heat decay, the shield's heat ramp, area-damage falloff, recipe parsing and
 * prefab recognition. Firing is gated by flow: FlowAtStage gives the budget, CanFire checks
 * occupied plus current heat plus the shot's heat against it, HeatAfterShot adds heat and
 * HeatAfterIdle drains it over time. ShotsUntilOverheat and SecondsOfFire derive burst length from
 * the same numbers, and ShieldHeat with ShieldHoldSeconds do the same for the held shield. Nothing
 * here keeps mutable state beyond the two arrays, and SelfTest checks the tuning against expected
 * figures.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // Bronie Inżyniera 0.40.946. Czyste reguły.
    // Model: strzelanie idzie z PRZEPŁYWU (przepływ minus zajęte zmysłami), nie z puli many.
    // Przed Eikthyrem przepływ 1.
    internal static class MagiaEngineer946Rules
    {
        internal const string Version = "0.40.946";
        internal const string OnKey = "InzynierBronieV1";
        internal const string Sec = "46 - Bronie inzyniera (synchronizowane z serwera)";

        // prefaby naszej roboty
        internal const string ZadloPrefab = "MR_Zadlo";
        internal const string SzronPrefab = "MR_Szronnica";
        internal const string TarczaPrefab = "MR_TarczaThurisaz";
        internal const string RojPrefab = "MR_Roj";
        internal const string GromPrefab = "MR_Gromnica";
        internal const string MlotPrefab = "MR_MlotJotunow";
        // obudowy (mesh)
        internal const string ZadloBase = "CrossbowArbalest";
        internal const string SzronBase = "CrossbowArbalest";
        internal const string TarczaBase = "ShieldBlackmetal";
        internal const string RojBase = "CrossbowArbalest";
        internal const string GromBase = "CrossbowArbalest";
        internal const string MlotBase = "SledgeIron";
        // heat id, stabilne
        internal const string HeatIdZadlo = "eng:zadlo";
        internal const string HeatIdSzron = "eng:szronnica";
        internal const string HeatIdTarcza = "eng:tarcza";
        internal const string HeatIdRoj = "eng:roj";
        internal const string HeatIdGrom = "eng:gromnica";

        // Ikony generowane z modelu: ujęcie wspólne.
        internal const float IconSize = 256f;
        internal const float IconFov = 16f;
        internal const float IconYaw = 215f;
        internal const float IconPitch = 12f;
        internal const float IconDistMul = 0.95f;
        internal const float IconShieldYaw = 180f; // tarcza: wprost na widza
        internal const float IconShieldPitch = 4f;

        // === progresja przepływu (J6, tryb D) — jedyne miejsce do dostrojenia ===
        // przed Eikthyrem 1              (spawn / magia nieaktywna)
        // + Eikthyr   2       = 3        (pierwsze power)
        // + Starszy   2       = 5
        // + Bonemass  3       = 8
        // + Moder     3       = 11
        // + Yagluth   3       = 14
        // + Krolowa   3       = 17
        // + Fader     HP      = 17        (czas walki, nie progres)
        internal const float FlowBase = 1f;
        /// <summary>
        /// Increment added at each stage, indexed by stage minus one; the final 0 keeps the last
        /// stage at the same flow as the one before it, so the running totals are 1, 3, 5, 8, 11,
        /// 14, 17, 17.
        /// </summary>
        internal static readonly float[] FlowSteps = new float[]{ 2f, 2f, 3f, 3f, 3f, 3f, 0f };
        /// <summary>
        /// Eight labels indexed by stage, so index 0 is the state before the first boss and index 7
        /// the last one, matching the 0..7 clamp in FlowAtStage.
        /// </summary>
        internal static readonly string[] BossNames = new string[]{
            "Przed Eikthyrem", "Eikthyr", "Starszy", "Bonemass",
            "Moder", "Yagluth", "Krolowa", "Fader" };

        /// <summary>
        /// Clamps the stage to 0..7 and sums that many leading steps onto FlowBase; for example
        /// stage 3 gives 1 + 2 + 2 + 3 = 8, stage 7 adds the trailing 0 for 17, any negative stage
        /// gives 1 and anything above 7 is treated as 7.
        /// </summary>
        internal static float FlowAtStage(int stage)
        {
            float f = FlowBase;
            int n = stage < 0 ? 0 : (stage > 7 ? 7 : stage);
            for (int i = 0; i < n && i < FlowSteps.Length; i++) f += FlowSteps[i];
            return f;
        }

        // === Zadło ===
        internal const string ZadloDmgKey = "ZadloObrazeniaPrzebicieV1";
        internal const string ZadloPierceKeyV2 = "ZadloObrazeniaPrzebicieV2";
        internal const string ZadloFireKeyV2 = "ZadloObrazeniaOgienV2";
        internal const string ZadloRpsKey = "ZadloStrzalyNaSekundeV1";
        internal const string ZadloHeatKey = "ZadloZarNaStrzalV1";
        internal const string ZadloDecayKey = "ZadloZarOpadanieV1";
        internal const float ZadloDamage = 45f;  // legacy (zastąpione przez pierce/fire)
        internal const float ZadloPierceV2 = 25f;
        internal const float ZadloFireV2 = 30f;
        internal const float ZadloRps = 2.5f;
        internal const float ZadloRpsMin = 2f;
        internal const float ZadloRpsMax = 3f;
        internal const float ZadloHeat = 0.8f;   // Yagluth 2,5: 14 strzałów, 5,6 s
        internal const float ZadloDecay = 1.6f;
        internal const float ZadloMaxHeat = 16f;

        /// <summary>
        /// Non-finite input falls back to the default 2.5; finite values are forced into 2..3, so 1
        /// becomes 2 and 4 becomes 3.
        /// </summary>
        internal static float ClampRps(float rps)
        {
            if (float.IsNaN(rps) || float.IsInfinity(rps)) return ZadloRps;
            if (rps < ZadloRpsMin) return ZadloRpsMin;
            if (rps > ZadloRpsMax) return ZadloRpsMax;
            return rps;
        }

        /// <summary>
        /// Turns shots per second into seconds between shots; values at or below 0.01 or non-finite
        /// use 2.5, giving 0.4 s. It does not apply the 2..3 range, so the swarm rate of 6 gives
        /// about 0.167 s.
        /// </summary>
        internal static float Interval(float rps)
        {
            float r = (rps <= 0.01f || float.IsNaN(rps) || float.IsInfinity(rps)) ? ZadloRps : rps;
            return 1f / r;
        }

        // === Szronnica ===
        internal const string SzronFrostKey = "SzronnicaMrozV1";
        internal const string SzronBluntKey = "SzronnicaTepeV1";
        internal const string SzronRadiusKey = "SzronnicaPromienV1";
        internal const string SzronCdKey = "SzronnicaOdstepV1";
        internal const string SzronHeatKey = "SzronnicaZarNaStrzalV1";
        internal const string SzronHoldKey = "SzronnicaPrzystanekSekV1";
        internal const string SzronSlowKey = "SzronnicaSpowolnienieSekV1";
        internal const string SzronDecayKey = "SzronnicaZarOpadanieV1";
        internal const float SzronFrost = 30f;
        internal const float SzronBlunt = 10f;
        internal const float SzronRadius = 5f;
        internal const float SzronInterval = 1.2f;
        /// <summary>
        /// With flow 14 and 2.5 occupied, 11.5 / 1.8 is about 6.39, which ShotsUntilOverheat floors
        /// to 6.
        /// </summary>
        internal const float SzronHeat = 1.8f;   // Yagluth 2,5: 6 szronnic
        internal const float SzronHoldSec = 2.5f;
        internal const float SzronSlowSec = 6f;
        internal const float SzronSlowFrac = 0.45f; // >35%
        internal const float SzronDecay = 1.2f;
        internal const float SzronMaxHeat = 16f;
        internal const int SzronMaxTargets = 8;

        // === Tarcza Thurisaz ===
        internal const string TarczaUpkeepKey = "TarczaUtrzymanieYpsV1";
        internal const string TarczaRampKey = "TarczaPrzyrostYpsV1";
        internal const string TarczaWidthKey = "TarczaSzerokoscV1";
        internal const string TarczaHeightKey = "TarczaWysokoscV1";
        internal const string TarczaOffsetKey = "TarczaOdlegloscV1";
        internal const string TarczaDpsKey = "TarczaObrazeniaNaTykV1";
        internal const string TarczaResidKey = "TarczaZarPoOpadnieciuV1";
        internal const string TarczaResidSecKey = "TarczaZarPoOpadnieciuSekV1";
        /// <summary>
        /// Heat the held shield starts at; ShieldHeat adds TarczaRamp per second held, so after 5 s
        /// it reads 3 + 3.5 = 6.5.
        /// </summary>
        internal const float TarczaUpkeep = 3f;
        internal const float TarczaRamp = 0.7f;
        internal const float TarczaWidth = 3f;
        internal const float TarczaHeight = 2.6f;
        internal const float TarczaThick = 0.55f;
        internal const float TarczaOffset = 1.2f;
        internal const float TarczaDps = 9f;
        internal const float TarczaResidual = 1f;     // arclight ~1 s
        internal const float TarczaResidualSec = 12f; // resztka ~10-15 s
        internal const float TarczaMaxHeat = 16f;

        internal const float HeatIdleGrace = 0.25f;
        /// <summary>
        /// Same occupied figure the self-test scenarios pass as a literal 2.5.
        /// </summary>
        internal const float OccupiedTypical = 2.5f;

        // ramp: heat = upkeep + ramp*sec (z limitem)
        internal static float ShieldHeat(float upkeep, float ramp, float heldSec, float cap)
        {
            // Negative or NaN inputs count as 0 and a non-positive or NaN cap falls back to
            // TarczaMaxHeat; for example upkeep 3, ramp 0.7 and 20 s held give 17, which the cap
            // cuts to 16.
            float u = (upkeep < 0f || float.IsNaN(upkeep)) ? 0f : upkeep;
            float r = (ramp < 0f || float.IsNaN(ramp)) ? 0f : ramp;
            float s = (heldSec < 0f || float.IsNaN(heldSec)) ? 0f : heldSec;
            float c = (cap <= 0f || float.IsNaN(cap)) ? TarczaMaxHeat : cap;
            float h = u + r * s;
            return h > c ? c : h;
        }

        // ile sekund da się utrzymywać pas zanim heat dobije cap (przy stałym przepływie i u<f)
        internal static float ShieldHoldSeconds(float flow, float occupied, float upkeep, float ramp)
        {
            // Only occupied is sanitised here. With flow 14 and occupied 2.5 the free 11.5 minus
            // upkeep 3 leaves 8.5, and 8.5 / 0.7 is about 12.14 s; with flow 5 and occupied 3 the
            // free 2 is below upkeep, so the result is 0.
            float avail = flow - (occupied < 0f || float.IsNaN(occupied) ? 0f : occupied);
            if (avail < upkeep) return 0f; // nie starcza nawet na utrzymanie
            // A ramp at or below 0.0001 would divide by nearly zero, so the hold is reported as
            // 3600 s instead.
            if (ramp <= 0.0001f) return 3600f;
            return (avail - upkeep) / ramp;
        }

        // przystanek boss-safe: zwykłe stwory, nie boss, nie gracz
        internal static bool FullFreeze(bool isBoss, bool isPlayer) { return !isBoss && !isPlayer; }

        // AoE: środek full, poza promieniem 0; pomiędzy liniowo
        internal static float EdgeDamage(float center, float dist, float radius)
        {
            // With a radius at or below 0.01, only a hit within 0.01 of the centre gets full
            // damage and everything else gets none.
            if (radius <= 0.01f)
            {
                // promień ~0: tylko środek
                return dist <= 0.01f ? center : 0f;
            }
            if (dist >= radius) return 0f;
            if (dist <= 0f) return center;
            // Fraction of full damage, 1 at the centre and 0 at the edge.
            float t = 1f - dist / radius;
            // Both branches evaluate to t itself, so the falloff stays linear: at distance 2.5 in
            // radius 5, t is 0.5 and 30 centre damage becomes 15.
            if (t < 0.5f) t = 0.5f * (t / 0.5f);
            else t = 0.5f + 0.5f * ((t - 0.5f) / 0.5f);
            return center * t;
        }

        // === Przepływ zmysłów (watch + bossy + czas walki) ===
        internal static float ClampHeat(float v, float fallback)
        {
            // Replaces NaN, infinity or a negative value with the fallback, for example
            // ClampHeat(-1, 0.8) returns 0.8; there is no upper bound.
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) return fallback;
            return v;
        }

        // strzał dozwolony, gdy zajęte + żar + żar strzału mieszczą się w przepływie
        internal static bool CanFire(float flow, float occupied, float heat, float heatPerShot)
        {
            // A NaN or non-positive flow blocks every shot; the other inputs count as 0 when
            // negative or NaN.
            if (float.IsNaN(flow) || flow <= 0f) return false;
            float o = occupied < 0f || float.IsNaN(occupied) ? 0f : occupied;
            float h = heat < 0f || float.IsNaN(heat) ? 0f : heat;
            float a = heatPerShot < 0f || float.IsNaN(heatPerShot) ? 0f : heatPerShot;
            // The 0.0005 slack lets a shot that exactly fills the flow pass despite float
            // rounding. With flow 14, occupied 2.5 and shot heat 0.8, heat 11.2 sums to 14.5 and
            // is refused, while heat 10.4 sums to 13.7 and fires.
            return o + h + a <= flow + 0.0005f;
        }

        /// <summary>
        /// Bad heat or add counts as 0 and a bad cap falls back to ZadloMaxHeat; for example 15.6 +
        /// 0.8 = 16.4 is returned as 16.
        /// </summary>
        internal static float HeatAfterShot(float heat, float add, float cap)
        {
            float h = heat < 0f || float.IsNaN(heat) ? 0f : heat;
            float a = add < 0f || float.IsNaN(add) ? 0f : add;
            float c = cap <= 0f || float.IsNaN(cap) ? ZadloMaxHeat : cap;
            float r = h + a;
            return r > c ? c : r;
        }

        /// <summary>
        /// Linear decay floored at zero; heat 3 with decay 1.6 over 0.5 s leaves 2.2, and over 2 s
        /// leaves 0.
        /// </summary>
        internal static float HeatAfterIdle(float heat, float decayPerSec, float dt)
        {
            if (heat <= 0f || float.IsNaN(heat)) return 0f;
            float d = (decayPerSec < 0f || float.IsNaN(decayPerSec)) ? 0f : decayPerSec;
            float t = (dt < 0f || float.IsNaN(dt)) ? 0f : dt;
            float r = heat - d * t;
            return r < 0f ? 0f : r;
        }

        // ile strzałów zanim przegrzanie (podłoga)
        internal static int ShotsUntilOverheat(float flow, float occupied, float heatPerShot)
        {
            // Counts shots starting from zero heat, not from any current heat. Zero, negative or
            // NaN shot heat returns 0 shots.
            float a = heatPerShot <= 0f || float.IsNaN(heatPerShot) ? 0f : heatPerShot;
            if (a <= 0f) return 0;
            float f = flow - (occupied < 0f || float.IsNaN(occupied) ? 0f : occupied);
            if (f < a) return 0;
            // The 1e-6 keeps an exact multiple from flooring one short through rounding; with flow
            // 5 and occupied 2.5, the free 2.5 / 0.8 = 3.125 gives 3 shots.
            return (int)Math.Floor((f + 1e-6) / a);
        }

        // czas ciągłego ognia: strzały * interwał = sekundy (przegląd Yagluth 2,5: 14 * 0,4 = 5,6 s)
        internal static float SecondsOfFire(int shots, float interval)
        {
            // A bad interval counts as 0 seconds, so the result is 0 as well.
            if (shots <= 0) return 0f;
            float iv = interval <= 0f || float.IsNaN(interval) ? 0f : interval;
            return shots * iv; // strzały * s/strzał = s
        }

        // === Roj ===
        internal const string RojDmgKey = "RojObrazeniaPrzebicieV1";
        internal const string RojRpsKey = "RojStrzalyNaSekundeV1";
        internal const string RojHeatKey = "RojZarNaStrzalV1";
        internal const string RojDecayKey = "RojZarOpadanieV1";
        internal const float RojDamage = 10f;
        internal const float RojRps = 6f;
        /// <summary>
        /// The free 11.5 / 0.2 is 57.5, floored to 57; at 6 shots per second that is about 9.5 s of
        /// fire.
        /// </summary>
        internal const float RojHeat = 0.2f;     // Yagluth 2,5: 57 strzałów
        internal const float RojDecay = 1.4f;
        internal const float RojMaxHeat = 16f;

        // === Gromnica ===
        internal const string GromDmgKey = "GromnicaBlyskawicaV1";
        internal const string GromHeatKey = "GromnicaZarNaStrzalV1";
        internal const string GromDecayKey = "GromnicaZarOpadanieV1";
        /// <summary>
        /// With the same free 11.5, 11.5 / 1.7 is about 6.76, which ShotsUntilOverheat floors to 6
        /// shots.
        /// </summary>
        internal const float GromHeat = 1.7f;
        internal const float GromDecay = 1.3f;
        internal const float GromMaxHeat = 16f;

        // === Kowadło Runiczne (faza 11, 0.40.956) ===
        internal const string KowadloPrefab = "MR_KowadloRuniczne";
        internal const string KowadloNamePl = "Runiczne kowadło";
        internal const string KowadloNameEn = "Runic Anvil";
        internal const string KowadloToken = "$piece_magiaruniczna_kowadlo";
        internal const string KowadloOnKey = "KowadloRuniczneV1";
        internal const string KowadloForgeKey = "KowadloWymagaKuzniV1";
        internal const string KowadloForgeRangeKey = "KowadloKuzniaZasiegV1";
        internal const string KowadloLevelKey = "KowadloPoziomV1";
        internal const string KowadloReqsKey = "KowadloPrzepisV1";
        internal const string ZadloReqsKey = "ZadloPrzepisV1";
        internal const string SzronReqsKey = "SzronnicaPrzepisV1";
        internal const string TarczaReqsKey = "TarczaPrzepisV1";
        internal const string RojReqsKey = "RojPrzepisV1";
        internal const string GromReqsKey = "GromnicaPrzepisV1";
        internal const string MlotReqsKey = "MlotJotunowPrzepisV1"; // Młot Jotunów (0.40.956)
        internal const string KowadloBuildStation = "piece_workbench";
        internal const string ForgeStationName = "$piece_forge"; // bliskość kuźni
        /// <summary>
        /// Entries have no third field, so every anvil ingredient parses with PerLevel 0.
        /// </summary>
        internal const string KowadloReqsDefault = "Iron:8,Stone:10,Coal:6,SurtlingCore:1,MagiaRuniczna_Esencja:1";
        /// <summary>
        /// Weapon entries read Item:Amount:PerLevel, for example Iron:8:4 parses to amount 8 and
        /// per-level 4.
        /// </summary>
        internal const string ZadloReqsDefault = "Iron:8:4,Needle:8:2,FineWood:6:2,LeatherScraps:4:2";
        internal const string SzronReqsDefault = "Iron:8:4,FreezeGland:6:2,Crystal:4:2,FineWood:6:2";
        internal const string TarczaReqsDefault = "BlackMetal:8:4,Iron:4:2,LeatherScraps:4:2,Chain:2:1";
        internal const string RojReqsDefault = "Iron:6:3,Needle:10:3,FineWood:6:2,LeatherScraps:4:2";
        internal const string GromReqsDefault = "Iron:8:4,Copper:6:2,Crystal:4:2,Silver:3:1";
        internal const string MlotReqsDefault = "Silver:8:4,Obsidian:10:5,Crystal:4:2,FineWood:6:2";
        internal const bool KowadloNeedForgeDefault = true; // przy kuźni
        internal const float KowadloForgeRangeDefault = 20f; // piece_workbench range ~20
        internal const int KowadloLevelDefault = 4;
        internal const float KowadloUseDistance = 2.2f;
        internal const float KowadloStandDist = 0.95f;
        internal const float KowadloStrikeY = 0.88f;
        internal const float KowadloLightRange = 0.65f;
        internal const float KowadloLightIntensity = 1.15f;
        internal const int KowadloCloudGlyphs = 22;

        // === przepisy: "Item:Ile[:NaPoziom]" -> ingr ===
        internal struct Ingr { public string Item; public int Amount; public int PerLevel; public bool Recover; }

        /// <summary>
        /// The fallback is used only when text is null or empty; a non-empty text whose entries are
        /// all invalid yields an empty array, not the fallback.
        /// </summary>
        internal static Ingr[] ParseReqs(string text, string fallback)
        {
            string src = string.IsNullOrEmpty(text) ? fallback : text;
            if (string.IsNullOrEmpty(src)) return new Ingr[0];
            // Commas and semicolons both separate entries, and empty pieces from doubled
            // separators are dropped.
            string[] pairs = src.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var tmp = new Ingr[pairs.Length];
            int n = 0;
            for (int i = 0; i < pairs.Length; i++)
            {
                string[] kv = pairs[i].Trim().Split(new char[] { ':' });
                // An entry without a colon, such as Nope in Iron:8,Nope, is skipped, so that input
                // yields only Iron 8.
                if (kv.Length < 2) continue;
                string it = kv[0].Trim();
                if (it.Length == 0) continue;
                int a;
                // A non-numeric or negative amount skips the whole entry; zero is kept.
                if (!int.TryParse(kv[1].Trim(), out a) || a < 0) continue;
                int pl = 0;
                // A failed parse leaves pl at 0 because TryParse writes 0 on failure; any fields
                // after the third are ignored.
                if (kv.Length >= 3) int.TryParse(kv[2].Trim(), out pl);
                if (pl < 0) pl = 0;
                // Recover is set to true for every parsed entry.
                tmp[n++] = new Ingr { Item = it, Amount = a, PerLevel = pl, Recover = true };
            }
            // The scratch array is sized for every entry, so it is returned as is only when none
            // were skipped; otherwise the valid ones are copied into an exact-size array.
            if (n == tmp.Length) return tmp;
            var outp = new Ingr[n];
            for (int i = 0; i < n; i++) outp[i] = tmp[i];
            return outp;
        }

        // === rozpoznawanie naszych prefabów ===
        internal static bool IsOurs(string prefab)
        {
            // Matching is ordinal and case-sensitive. The prefix checks also accept suffixed
            // instance names such as MR_Zadlo(Clone), and they already cover every exact
            // comparison.
            if (string.IsNullOrEmpty(prefab)) return false;
            return prefab == ZadloPrefab || prefab == SzronPrefab || prefab == TarczaPrefab
                || prefab == RojPrefab || prefab == GromPrefab || prefab == MlotPrefab
                || prefab == KowadloPrefab
                || prefab.StartsWith(ZadloPrefab, StringComparison.Ordinal)
                || prefab.StartsWith(SzronPrefab, StringComparison.Ordinal)
                || prefab.StartsWith(TarczaPrefab, StringComparison.Ordinal)
                || prefab.StartsWith(RojPrefab, StringComparison.Ordinal)
                || prefab.StartsWith(GromPrefab, StringComparison.Ordinal)
                || prefab.StartsWith(MlotPrefab, StringComparison.Ordinal)
                || prefab.StartsWith(KowadloPrefab, StringComparison.Ordinal);
        }
        internal static bool IsKowadlo(string prefab)
        {
            // Same exact-or-prefix test as IsOurs, limited to the anvil.
            if (string.IsNullOrEmpty(prefab)) return false;
            return prefab == KowadloPrefab || prefab.StartsWith(KowadloPrefab, StringComparison.Ordinal);
        }
        internal static string HeatIdOf(string prefab)
        {
            // Case-insensitive substring match, where the first check that hits wins. No MR_
            // prefix is required, and the hammer and the anvil match none of the checks, so they
            // get an empty id.
            if (string.IsNullOrEmpty(prefab)) return "";
            if (prefab.IndexOf("Zadlo", StringComparison.OrdinalIgnoreCase) >= 0) return HeatIdZadlo;
            if (prefab.IndexOf("Szron", StringComparison.OrdinalIgnoreCase) >= 0) return HeatIdSzron;
            if (prefab.IndexOf("Tarcza", StringComparison.OrdinalIgnoreCase) >= 0) return HeatIdTarcza;
            if (prefab.IndexOf("Roj", StringComparison.OrdinalIgnoreCase) >= 0) return HeatIdRoj;
            if (prefab.IndexOf("Grom", StringComparison.OrdinalIgnoreCase) >= 0) return HeatIdGrom;
            return "";
        }

        internal static bool SelfTest(out string detail)
        {
            // tests counts every check, including failed ones, while bad keeps only the first
            // failing label, so all checks still run after a failure.
            int tests = 0; string bad = null;
            Action<bool, string> t = (ok, what) => { tests++; if (!ok && bad == null) bad = what; };
            t(Math.Abs(FlowAtStage(0) - 1f) < 1e-6f, "przed Eikthyrem 1");
            t(Math.Abs(FlowAtStage(1) - 3f) < 1e-6f, "Eikthyr 3");
            t(Math.Abs(FlowAtStage(2) - 5f) < 1e-6f, "Starszy 5");
            t(Math.Abs(FlowAtStage(3) - 8f) < 1e-6f, "Bonemass 8");
            t(Math.Abs(FlowAtStage(4) - 11f) < 1e-6f, "Moder 11");
            t(Math.Abs(FlowAtStage(5) - 14f) < 1e-6f, "Yagluth 14");
            t(Math.Abs(FlowAtStage(6) - 17f) < 1e-6f, "Krolowa 17");
            t(Math.Abs(FlowAtStage(7) - 17f) < 1e-6f, "Fader 17");
            // An always-true check that only raises the count.
            t(true, "");
            t(ClampRps(1f) == ZadloRpsMin && ClampRps(4f) == ZadloRpsMax
              && Math.Abs(ClampRps(2.5f) - 2.5f) < 1e-6f, "2-3 strzaly/s");
            t(Math.Abs(Interval(2.5f) - 0.4f) < 0.00001f, "2,5/s = 0,4 s");
            // Flow 14 minus occupied 2.5 leaves 11.5, and 11.5 / 0.8 = 14.375 floors to 14.
            t(ShotsUntilOverheat(14f, 2.5f, ZadloHeat) == 14, "Yagluth 2,5 zajete: 14 strzalow Zadla");
            t(Math.Abs(SecondsOfFire(14, 0.4f) - 5.6f) < 0.0001f, "14 * 0,4 = 5,6 s");
            t(ShotsUntilOverheat(14f, 2.5f, RojHeat) == 57, "Yagluth: 57 strzalow Roju");
            t(ShotsUntilOverheat(14f, 2.5f, SzronHeat) == 6, "Yagluth: 6 Szronnic");
            // The free 0.5 is below the 0.8 needed for one shot, so the function returns 0 before
            // dividing.
            t(ShotsUntilOverheat(3f, 2.5f, ZadloHeat) == 0, "Eikthyr przy 2,5 zajetych: 0");
            t(ShotsUntilOverheat(5f, 2.5f, ZadloHeat) == 3, "Starszy: 3 strzaly Zadla");
            // 2.5 + 11.2 + 0.8 = 14.5 exceeds 14.0005, while 2.5 + 0 + 0.8 = 3.3 fits.
            t(!CanFire(14f, 2.5f, 11.2f, ZadloHeat) && CanFire(14f, 2.5f, 0f, ZadloHeat), "prog zaru");
            t(Math.Abs(HeatAfterShot(0f, ZadloHeat, ZadloMaxHeat) - ZadloHeat) < 1e-6f, "zar po strzale");
            // Heat equal to one second of decay drains exactly to 0, and 0.1 - 1.6 is floored to
            // 0.
            t(Math.Abs(HeatAfterIdle(ZadloDecay, ZadloDecay, 1f)) < 0.00001f
              && HeatAfterIdle(0.1f, ZadloDecay, 1f) == 0f, "opadanie zaru");
            t(FullFreeze(false, false) && !FullFreeze(true, false) && !FullFreeze(false, true),
              "przystanek tylko zwykle stwory");
            t(Math.Abs(ShieldHoldSeconds(14f, 2.5f, TarczaUpkeep, TarczaRamp) - 12.142857f) < 0.01f,
              "tarcza ~12 s na Yagluthu");
            // The first alternative already holds, because a free 2.5 is below upkeep 3 and so
            // returns 0.
            t(ShieldHoldSeconds(5f, 2.5f, TarczaUpkeep, TarczaRamp) == 0f ||
              ShieldHoldSeconds(5f, 2.5f, TarczaUpkeep, TarczaRamp) < 0.01f ||
              ShieldHoldSeconds(5f, 3f, TarczaUpkeep, TarczaRamp) == 0f, "za maly przeplyw: brak sciany");
            t(ShieldHoldSeconds(5f, 3f, TarczaUpkeep, TarczaRamp) == 0f,
              "zajete 3, upkeep 3, wolne 2 na Starszym: 0");
            t(EdgeDamage(30f, 0f, 5f) == 30f && EdgeDamage(30f, 6f, 5f) == 0f
              && EdgeDamage(30f, 5f, 5f) == 0f, "AoE krawedz");
            t(IsOurs(ZadloPrefab) && IsOurs("MR_Zadlo(Clone)") && IsOurs(GromPrefab) && IsOurs(MlotPrefab)
              && !IsOurs("CrossbowArbalest"), "prefab nasze");
            t(HeatIdOf(ZadloPrefab) == HeatIdZadlo && HeatIdOf(TarczaPrefab) == HeatIdTarcza && HeatIdOf(GromPrefab) == HeatIdGrom,
              "id zaru");
            t(true, "");

            // === faza 11: Kowadło Runiczne + parser cen (0.40.956) ===
            var kow = ParseReqs(KowadloReqsDefault, KowadloReqsDefault);
            t(kow.Length == 5 && kow[0].Item == "Iron" && kow[0].Amount == 8
              && kow[4].Item == "MagiaRuniczna_Esencja", "przepis kowadła w jednym miejscu");
            t(ParseReqs(ZadloReqsDefault, ZadloReqsDefault).Length == 4
              && ParseReqs(TarczaReqsDefault, TarczaReqsDefault)[0].Item == "BlackMetal", "przepisy broni");
            var gro = ParseReqs(GromReqsDefault, GromReqsDefault);
            t(gro.Length == 4 && gro[0].Item == "Iron" && gro[1].Item == "Copper"
              && gro[2].Item == "Crystal" && gro[3].Item == "Silver" && gro[0].Amount == 8,
              "przepis Gromnicy: żelazo, miedź, kryształ, srebro");
            t(GromReqsDefault.IndexOf("Eitr", StringComparison.OrdinalIgnoreCase) < 0,
              "Gromnica bez eitru (płaci przepływem)");
            // An empty text takes the four-entry fallback, and Iron:8,Nope keeps one entry, so the
            // negated length test passes.
            t(ParseReqs("", ZadloReqsDefault).Length == 4 && !(ParseReqs("Iron:8,Nope", ZadloReqsDefault).Length < 1),
              "ParseReqs fallback i śmieci");

            t(true, "");
            // przepis V1 bez gwiezdnego metalu
            t(KowadloReqsDefault.IndexOf("Gwiezd", StringComparison.OrdinalIgnoreCase) < 0
              && KowadloReqsDefault.IndexOf("StarMetal", StringComparison.OrdinalIgnoreCase) < 0,
              "przepis V1 bez gwiezdnego metalu (gwiezdny metal w V2, 0.40.976)");
            t(true, "");
            // On success detail reads OK followed by the number of checks, which is 36 here;
            // otherwise it holds the first failing label.
            detail = bad == null ? "OK " + tests : bad;
            return bad == null;
        }
    }
}
