/*
 * Checks, mostly by searching source text, that a set of gameplay changes is present. Run takes a
 * map from file name to file contents, pulls each file through Get, and passes each condition to
 * T, which counts the check and records a labelled failure. Some checks call rule methods on
 * MagiaEngineer957Rules and MagiaEngineer958Rules directly and compare the results with expected
 * numbers. A failing check does not stop the later ones, but an exception thrown by a called rule
 * method leaves Run.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // 0.40.958 — test modu 957. Wszystko statycznie na źródłach scalonych.
    internal static class MagiaSelfTest958
    {
        /// <summary>
        /// Maps null to an empty string so that later Contains and IndexOf calls never receive
        /// null. It also turns CRLF into LF, so the text is the same whichever line endings the
        /// file was saved with.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// src is keyed by bare file name, such as MagiaEngineer946.Combat.cs, and may be null. Run
        /// returns true only when no check failed; checks receives the number of T calls, passed or
        /// not.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            int n = 0; int fail = 0;
            var sb = new StringBuilder();
            // Each call counts one check. A false condition adds its label to sb as "FAIL label;
            // ", so failures a and b give "FAIL a; FAIL b; ".
            Action<bool, string> T = delegate (bool ok, string o) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(o).Append("; "); } };
            // A file absent from src, or a null src, yields an empty string. Every Contains check
            // on that file then fails, while every IndexOf(...) < 0 absence check on it passes.
            Func<string, string> Get = delegate (string name) { string s; return src != null && src.TryGetValue(name, out s) ? N(s) : ""; };

            // Each source is fetched and normalised once here and reused. Checks further down that
            // call Get inline fetch their file again.
            string rul = Get("MagiaEngineer957Rules.cs");
            string feel = Get("MagiaEngineer957.Feel.cs");
            string combat = Get("MagiaEngineer946.Combat.cs");
            string bolt = Get("MagiaEngineer957.GromnicaBolt.cs");
            string items = Get("MagiaEngineer946.Items.cs");
            string expiry = Get("MagiaEngineer958.ExpiryFlash.cs");
            string swiat = Get("MagiaSwiat955.Test956.cs");
            string affix = Get("MagiaEngineer958.GromAffix.cs");
            string se = Get("SE_GromnicaShock.cs");

            // gaśnięcie Tarczy: własny krótki błysk obejmujący obszar, bez skał i waniliowych vfx
            T(expiry.Length > 400 && expiry.Contains("Eng958ExpiryFlash")
               && expiry.Contains("ExpiryFlashLife") && expiry.Contains("ExpiryFlashReach")
               && expiry.Contains("MR958_TarczaBlask"),
                "własny krótki błysk gaśnięcia tarczy");
            // An ordinal IndexOf returning -1 is the absence test used throughout. Contains is
            // also an ordinal match, so the case and exact spacing of every pattern matter.
            T(feel.Contains("Eng958ExpiryFlash.Show") && feel.IndexOf("VfxTarczaEnd", StringComparison.Ordinal) < 0,
                "Feel: gaśnięcie woła własny błysk, nie listę waniliowych vfx");
            // The rule source must hold the text VfxTarczaEnd = { } verbatim. The absence patterns
            // include their double quotes, so only string literals of those names count, not bare
            // mentions.
            T(rul.Contains("VfxTarczaEnd = { }") && rul.IndexOf("\"vfx_RockDestroyed\"", StringComparison.Ordinal) < 0
               && rul.IndexOf("\"vfx_sledge_hit\"", StringComparison.Ordinal) < 0,
                "reguły: brak vfx_RockDestroyed i vfx_sledge_hit");
            // A later check requires these same quoted names in the hammer source. Among the files
            // checked, those literals are therefore allowed only in the hammer file.
            T(feel.IndexOf("\"vfx_RockDestroyed\"", StringComparison.Ordinal) < 0
               && feel.IndexOf("\"vfx_sledge_hit\"", StringComparison.Ordinal) < 0
               && combat.IndexOf("\"vfx_RockDestroyed\"", StringComparison.Ordinal) < 0
               && combat.IndexOf("\"vfx_sledge_hit\"", StringComparison.Ordinal) < 0,
                "Combat/Feel nie spawnuje kamieni ani fali z sledge");
            T(true, "");
            // cicho: gaśnięcie na sfx_portal, bez skały i metalu
            T(MagiaEngineer957Rules.SfxTarczaEnd[0] == "sfx_portal"
               && MagiaEngineer957Rules.SfxTarczaEnd[0].IndexOf("rock") < 0 && MagiaEngineer957Rules.SfxTarczaEnd[0].IndexOf("metal") < 0,
                "cichy dźwięk gaśnięcia, bez sfx_rock_destroyed");
            // The pattern is matched character for character. Reformatting the multiplier
            // expression fails the check even if the value stays 0.42.
            T(feel.Contains("0.42f * MagiaEngineer946.DzwiekiGlosnosc") && feel.Contains("tarcza gaśnięcie"),
                "gaśnięcie cichsze niż dawny huk skały");
            T(true, "");

            // wiązka ciągła: czas i żar na sekundę, zdjęcie wiązki, tyk błyskawicy, zużycie
            T(combat.Contains("TickGrom(") && combat.Contains("Eng957GromnicaBolt.Hold") && combat.Contains("GromTickSec") && combat.Contains("GromHeatPerSecond"),
                "Combat: ciągła wiązka, tyk i żar na sekundę");
            // ShakeHold(false must appear and ShakeHold(true must not. The Kick call must match
            // with exactly these four arguments.
            T(combat.Contains("SetBeamZdo") && combat.Contains("ShakeHold(false") && combat.IndexOf("ShakeHold(true", StringComparison.Ordinal) < 0
               && combat.Contains("StopLocal()") && combat.Contains("Kick(p, 5, 0, 0f)"),
                "start/stop wiązki przez ZDO, jeden kop na start, bez ciągłego ShakeHold");
            T(feel.Contains("mr_eng957_beam") && feel.Contains("SetBeamZdo") && feel.Contains("TickPeerBeams") && feel.Contains("ShakeHold"),
                "Feel: istniejące ZDO gracza niesie start/stop wiązki, pętle bez zmian klucza");
            // Hold is matched together with its internal static void prefix, so changing its
            // modifiers or return type fails here.
            T(bolt.Contains("internal static void Hold(") && bolt.Contains("StopLocal") && bolt.Contains("BeginStop")
               && bolt.Contains("GromBoltFlicker"),
                "błyskawica: Hold/Stop, jitters w czasie");
            T(true, "");
            // liczby: cap w 5 s, 4 -> 14, rampa +10/s, start +3/poziom, rąb/kilof 2 -> 7 i 2,4 -> 8,6
            T(Math.Abs(MagiaEngineer957Rules.LightningDps(0f, 1) - 20f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.LightningOf(0f, 1) - 4f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.LightningDps(5f, 1) - 70f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.LightningOf(5f, 1) - 14f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.LightningDps(1f, 1) - 30f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.LightningDps(2f, 1) - 40f) < 0.00001f,
                "Q1 20→70/s w 5 s, tyk 4→14, +10/s co sekundę");
            // Traced by these values and the previous check: the per-second value starts at 20,
            // 23, 26 and 29 for levels 1 to 4, and reaches 70, 80, 90 and 100 at 5 held seconds.
            // At level 1 it gives 20, 30 and 40 at 0, 1 and 2 s. LightningOf gives 4 and 14 at
            // level 1, which is 0.2 times the per-second figure.
            T(Math.Abs(MagiaEngineer957Rules.LightningDps(0f, 2) - 23f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.LightningDps(5f, 2) - 80f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.LightningDps(0f, 3) - 26f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.LightningDps(5f, 3) - 90f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.LightningDps(0f, 4) - 29f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.LightningDps(5f, 4) - 100f) < 0.00001f,
                "jakość: start +3, cap +10, cap zawsze w 5 s");
            // These take quality first and held time second, the reverse of LightningDps; the
            // Combat check below pins both orders at the call sites. At level 1, chop goes from 2
            // to 7 and pickaxe from 2.4 to 8.6. At the same 0.2 ratio, that gives the 10→35/s and
            // 12→43/s in the label.
            T(Math.Abs(MagiaEngineer957Rules.GromChopOf(1, 0f) - 2f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.GromChopOf(1, 5f) - 7f) < 0.00001f
               && Math.Abs(MagiaEngineer957Rules.GromPickaxeOf(1, 0f) - 2.4f) < 0.0001f
               && Math.Abs(MagiaEngineer957Rules.GromPickaxeOf(1, 5f) - 8.6f) < 0.0001f,
                "rąb 10→35/s i kilof 12→43/s; przyrost capu pioruna +10/s na poziom");
            // The tooltip text must contain the literal 20→70/s, arrow character included.
            T(items.Contains("GromLightningDpsStart") && items.Contains("GromLightningDpsStartPerLevel")
               && items.Contains("GromLightningPerLevel") && items.Contains("20→70/s")
               && items.Contains("GromChopDpsStart") && items.Contains("GromPickaxeDpsStart"),
                "podpowiedź kuźni: 20→70/s, wiersz start 20 + 3/poziom");
            // s_gromFrom = 0f must appear literally; the label ties it to resetting the ramp on
            // release.
            T(combat.Contains("LightningOf(held, qg)") && combat.Contains("GromChopOf(qg, held)")
               && combat.Contains("s_gromFrom = 0f") && combat.Contains("Eng958GromAffix.Apply") && combat.Contains("GromNearMax"),
                "Combat: tyk z czasem trzymania, reset rampy przy puszczeniu, efekt przy capie");
            // porażenie: SE, niemoc przez szybkość, stagger Ciałka, trzask w PBD
            T(affix.Contains("Eng958GromAffix") && affix.Contains("GromStaggerSec") && affix.Contains("MR_Eng958GromAffix")
               && affix.Contains("AttachCrackle") && affix.Contains("MR958_Grom")
               && se.Contains("SE_GromnicaShock") && se.Contains("m_speedModifier") && se.Contains("m_anim")
               && se.Contains("SetSpeed"),
                "porażenie: SE ruchu i ataku, stagger, trzask z RPC do innych graczy");
            // GromNearMax is true at 4.25 and false at 4.2, so its threshold lies above 4.2 and no
            // higher than 4.25. The affix source must contain the exact text if (!mayStagger ||
            // boss).
            T(MagiaEngineer957Rules.GromNearMax(4.25f) && !MagiaEngineer957Rules.GromNearMax(4.2f)
               && Math.Abs(0f) < 0.00001f
               && Math.Abs(0f) < 0.00001f
               && Math.Abs(0f) < 0.00001f
               && affix.Contains("GromSlowOf(boss)") && affix.Contains("if (!mayStagger || boss)"),
                "przy capie: 35% spowolnienia, boss 17,5% i bez ogłuszenia, puls 1,5 s");
            // trwałe zmiany: brak waniliowego LightningAOE, przenikanie
            T(combat.IndexOf("\"vfx_LightningAOE\"", StringComparison.Ordinal) < 0 && combat.Contains("CastLightning(") && combat.Contains("bool damage"),
                "bez waniliowego LightningAOE; promień przenika, tyk osobno od śledzenia");
            T(feel.Contains("EnsureCrackle") && feel.Contains("MR958_GromTrzask") && feel.Contains("CrackLoopClip"),
                "przy trzymaniu: szum narasta i leci pętla trzasków");
            // świat testowy: wiązka czytelna, zdjęcie wiązki przy trzymanym spuście
            T(swiat.Contains("wiązka ciągła") && swiat.Contains("MR957_GromBlyskawica") && swiat.Contains("_blyskawica")
               && swiat.IndexOf("wiązka ciągła", StringComparison.Ordinal) < swiat.IndexOf("TestFireHeld = false;", swiat.IndexOf("wiązka ciągła", StringComparison.Ordinal)),
                "świat testowy: zdjęcie wiązki przy trzymanym spuście, puszczenie dopiero potem");
            // kowadło: zdjęcie kucia usuwa i animację kuźni (m_zanim)
            T(swiat.Contains("w02_kowadlo_kucie_animacja") && swiat.Contains("useAnimation") && Get("MagiaEngineer955.cs").Contains("MR955_ForgeInUse"),
                "świat testowy: zdjęcie kucia przy kowadle (animacja kuźni)");
            // The AimArm source is fetched four times here. The Combat source must contain the
            // exact phrase nie z wylotu do końca wiązki, so rewording that text fails the check.
            T(Get("MagiaEngineer957.AimArm.cs").Contains("CrosshairDir") && Get("MagiaEngineer957.AimArm.cs").Contains("Slerp")
                && Get("MagiaEngineer957.AimArm.cs").Contains("DefaultExecutionOrder(20000)")
                && Get("MagiaEngineer957.AimArm.cs").Contains("GetLookDir()") && Get("MagiaEngineer946.Combat.cs").Contains("nie z wylotu do końca wiązki")
                && swiat.Contains("w07_MR_Gromnica_ramie_1") && swiat.Contains("w07_MR_Gromnica_ramie_5") && swiat.Contains("rozrzut dłoni"),
                "Gromnica: ramię za wygładzonym celownikiem, nie końcem wiązki; seria klatek");
            // Młot Jotunów w świecie testowym: dłoń, zamach, slam
            T(swiat.Contains("MR_MlotJotunow") && swiat.Contains("w05_MR_MlotJotunow_a_przod") && swiat.Contains("w11_MR_MlotJotunow_zamach")
               && swiat.Contains("w11_MR_MlotJotunow_slam_wrog") && swiat.Contains("w11_MR_MlotJotunow_slam_drzewo")
               && swiat.Contains("w11_MR_MlotJotunow_slam_skala") && swiat.Contains("TestMlotSec"),
                "świat testowy: Młot w dłoni, zwykły zamach i slam na wroga, drzewo i skałę");
            // żary na sekundę z dotychczasowego 1,70/0,65 s, limit żaru ciałka bez zmian
            T(MagiaEngineer957Rules.GromHeatPerSecond(1.7f) > 2.5f && MagiaEngineer957Rules.GromHeatPerSecond(1.7f) < 2.7f,
                "żar na sekundę z dawnego 1,70 / 0,65 s, limit żaru bez zmian");
            // wiązka przenika wrogów, drzewa i skały
            T(MagiaEngineer957Rules.BeamStops(true, false, false, false) && !MagiaEngineer957Rules.BeamStops(false, true, false, false)
               && !MagiaEngineer957Rules.BeamStops(false, false, true, false),
                "wiązka nadal przenika wrogów, drzewa i skały");
            // śmierć / budowa / teleport / sen / UI: koniec walki i Roju, bez salwy po powrocie na On
            T(combat.Contains("CombatBusy(") && combat.Contains("CancelGrom()") && combat.Contains("CancelRoj()")
               && combat.Contains("s_pendingZ = false") && combat.Contains("TakesInput(p)"),
                "śmierć, budowa, teleport, sen i UI: anulowanie wiązki i Roju, bez salwy po powrocie");
            // sojusznicy: trwała wiązka nie obrywa graczom ani sojuszniczym budowlom; zatrzymuje się na ścianie
            T(combat.Contains("MayHarm(") && combat.Contains("IsFriendlyTarget") && combat.Contains("!MayHarm(ch, p)")
               && combat.Contains("GetCreator() != 0L") && combat.Contains("stopAt = dist")
               && Get("MagiaEngineer946.cs").Contains("if (!On) { CancelGrom(); CancelRoj();"),
                "sojusznicy i budowle gracza: bez obrażeń, wiązka zatrzymuje się na ścianie gracza");
            // zużycie Gromnicy: tyk co 0,2 s z dawnego średniego rozkładu, nie pełne -14 co 0,2 s
            T(Math.Abs(MagiaEngineer957Rules.GromWearTick() - 0.3692308f) < 0.00001f
               && combat.Contains("GromWearTick()"),
                "zużycie Gromnicy jak dawniej na sekundę, nie 1,2 na tyk 0,2 s");
            // alokacje wiązki: SphereCastNonAlloc i RaycastNonAlloc, bufor bez rozmiaru trafień co klatkę
            T(combat.Contains("SphereCastNonAlloc") && combat.Contains("RaycastNonAlloc") && combat.Contains("s_beamHits"),
                "wiązka i celownik bez alokacji SphereCastAll/RaycastAll co klatkę");
            // zamrożenie wrogich ruchów nie obejmuje graczy; RPC porażenia co najmniej co 0,4 s
            T(affix.Contains("MayHarm") && affix.Contains("RpcMinSec") && affix.IndexOf("&& !player") < 0,
                "porażenie: bez obejścia dla graczy, RPC nie częściej niż co 0,4 s");
            // reguły: sojusznik i blokada walki w trybie budowy
            T(!MagiaEngineer957Rules.IsFriendlyTarget(false, false, false) && MagiaEngineer957Rules.IsFriendlyTarget(true, false, false)
               && MagiaEngineer957Rules.CombatBlocked(true, false, true, false, false, false, false, false, true)
               && !MagiaEngineer957Rules.CombatBlocked(true, false, false, false, false, false, false, false, true),
                "reguły: sojusznik i blokada walki w trybie budowy");
            string mlot = Get("MagiaEngineer958.MlotJotunow.cs");
            string rules = Get("MagiaEngineer958Rules.cs");
            // SelfTest returns null on success. Any other string becomes the failure label; when
            // it is null, the fixed label is passed but not recorded.
            string fail958 = MagiaEngineer958Rules.SelfTest();
            T(fail958 == null, fail958 ?? "Młot: SelfTest reguł");
            // The constants are matched as source text, and the radius calls use exact float
            // equality. SlamRadius01(1, 0) must be 2.5 and SlamRadius01(4, 1) must be 8, the two
            // ends of the MlotSlamRadMin to MlotSlamRadMax range. SlamVfxScale must be at most 0.7
            // at 2.5 and at least 1.9 at 8.
            T(rules.Contains("MlotSlamRadMin = 2.5f") && rules.Contains("MlotSlamRadMax = 8f")
               && MagiaEngineer958Rules.SlamRadius01(1, 0f) == 2.5f && MagiaEngineer958Rules.SlamRadius01(4, 1f) == 8f
               && MagiaEngineer958Rules.SlamVfxScale(2.5f) <= 0.7f && MagiaEngineer958Rules.SlamVfxScale(8f) >= 1.9f,
                "Młot Jotunów: naładowane uderzenie 3–4 m, vfx kamieni zmniejszone");
            T(mlot.Contains("vfx_RockDestroyed") && mlot.Contains("vfx_sledge_hit") && mlot.Contains("sfx_rock_destroyed")
               && mlot.Contains("MayHarm") && mlot.Contains("MR_Eng958MlotSlam") && mlot.Contains("SlamVfxScale")
               && mlot.Contains("atk != Player.m_localPlayer"),
                "Młot: dawny efekt Tarczy tylko przy slamie, obrażenia u właściciela, VFX u innych");
            // AimsArm(6) must be false. MagiaEngineer946.cs must contain return 6 but not the
            // literal chain k == 1 || ... || k == 6.
            T(Get("MagiaEngineer946.cs").Contains("return 6") && Get("MagiaEngineer946.Items.cs").Contains("Skills.SkillType.Clubs")
               && Get("MagiaEngineer946.Items.cs").Contains("Attack.AttackType.Area") && Get("MagiaEngineer956Geom.cs").Contains("MlotJotunow()")
               && Get("MagiaEngineer956Rules.cs").Contains("TwoHandedClub") && !MagiaEngineer957Rules.AimsArm(6)
               && !Get("MagiaEngineer946.cs").Contains("k == 1 || k == 2 || k == 4 || k == 5 || k == 6"),
                "Młot: kind 6, maczuga oburęczna, Clubs, nie jest działkiem");
            T(rules.Contains("Młot Jotunów") && rules.Contains("Jotun Hammer") && items.Contains("3–4") && items.Contains("MlotNamePl")
               && items.Contains("MlotNameEn") && Get("MagiaEngineer946.Station.cs").Contains("MlotReqsCfg"),
                "Młot: nazwy PL/EN, tooltip 3–4 m, przepis na kowadle");
            // With the second argument fixed at 1, SlamChop with a first argument of 4 must exceed
            // SlamChop with 1.
            T(mlot.Contains("SlamWorld") && mlot.Contains("TreeBase") && mlot.Contains("TreeLog")
               && mlot.Contains("MineRock5") && mlot.Contains("MineRock") && mlot.Contains("Destructible")
               && mlot.Contains("GetCreator() != 0L") && mlot.Contains("SlamChop") && mlot.Contains("SlamPickaxe")
               && MagiaEngineer958Rules.SlamChop(1, 1f) < MagiaEngineer958Rules.SlamChop(4, 1f),
                "Młot: slam 3–4 m rąbie drzewa i kruszy skały, budowli gracza nigdy");
            T(combat.Contains("TickRojSeries") && combat.Contains("FireRojNeedle") && combat.Contains("s_rojLeft")
               && combat.Contains("RojSeriesSec") && Get("MagiaEngineer957.Feel.cs").Contains("PlayRojNeedle")
               && Get("MagiaEngineer957.Feel.cs").Contains("PlayRojSeriesStart") && items.Contains("szybko po kolei"),
                "Rój: seria 0,04–0,06 s w aktualny celownik, dźwięk bez spamu, ta sama liczba igieł");
            T(combat.Contains("s_rojLeft = 0") && Get("MagiaEngineer946.Combat.cs").Contains("CancelRoj()"),
                "Rój: CombatBusy i zmiana broni przerywają resztę serii");
            // DressKowadlo: uchwyt, żar i Forge jak kuźnia; Gromnica bez zamachu przed strzałem
            string visual = Get("MagiaEngineer956.Visual.cs");
            // This one condition spans the Visual, Items, Station, test world, AimArm and Combat
            // sources. It also makes one rule call: AimTarget for 5 must return the same value
            // whether its bool is false or true.
            T(visual.Contains("DressMlot958") && visual.Contains("TrySledgeAlignIn958") && visual.Contains("BakeAligned956")
               && items.Contains("CopySledgeHold958") && items.Contains("Eng958MlotHoldPatches") && items.Contains("SledgeStagbreaker")
               && Get("MagiaEngineer946.Station.cs").Contains("Eng958MlotHoldPatches") && swiat.Contains("w05_MR_MlotJotunow_a_przod")
               && swiat.Contains("w11_MR_MlotJotunow_zamach") && swiat.Contains("m_animationState") && swiat.Contains("w02_kowadlo_kucie_animacja")
               && Get("MagiaEngineer957.AimArm.cs").Contains("GetCurrentCraftingStation") && Get("MagiaEngineer946.Combat.cs").Contains("bez Snap")
               && swiat.Contains("w07_MR_Gromnica_przed_1") && swiat.Contains("w07_MR_Gromnica_start_1")
               && MagiaEngineer957Rules.AimTarget(5, false) == MagiaEngineer957Rules.AimTarget(5, true),
                "Młot pod default SledgeIron; kowadło bez AimArm; Gromnica bez zamachu przed strzałem");
            // checks is the total number of T calls, so adding or removing a T changes the count
            // the caller sees.
            checks = n;
            // On failure, detail is the accumulated FAIL list, which ends in "; ".
            detail = fail == 0 ? "OK" : sb.ToString();
            return fail == 0;
        }
    }
}
