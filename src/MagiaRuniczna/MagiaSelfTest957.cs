/*
 * Checks the 957 changes as text, with no compiler or game running. The 957 rule class runs its
 * own SelfTest, then sources looked up by file name are searched for snippets that must be present
 * or absent. For two checks the runner first cuts out one method's text, between its declaration
 * and the next method's, so a rule applies only inside that method. Every assertion passes through
 * the local T, which counts it and records a labelled failure, and Get returns normalized text or
 * an empty string. The count goes out through checks and the failures, or OK, through detail; the
 * result is true only if none failed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MagiaRuniczna
{
    // === Samotest 957: sprawdza plik po pliku, że źródła i podpięcia są na miejscu ===
    // Wszystko tekstowe, więc uruchamia się bez kompilatora i bez gry.
    internal static class MagiaSelfTest957
    {
        /// <summary>
        /// Null becomes empty and CRLF becomes LF before any snippet search, so searches do not
        /// depend on how a file was saved.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        /// <summary>
        /// Unlike the 956 runner, this takes no translation table; only the source dictionary is
        /// searched.
        /// </summary>
        internal static bool Run(Dictionary<string, string> src, out string detail, out int checks)
        {
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Every call increments n, pass or fail; a failure also increments fail and appends
            // "FAIL <label>; " to sb.
            bool T(bool ok, string w) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(w).Append("; "); } return ok; }
            // A null dictionary or an absent key gives an empty string, so positive checks on that
            // file fail and negated ones pass.
            string Get(string name) { string v; return src != null && src.TryGetValue(name, out v) ? N(v) : ""; }

            // The rule class's out detail is appended to the label, so a failure carries the
            // rule's own reason.
            string d0; T(MagiaEngineer957Rules.SelfTest(out d0), "reguły 957: " + d0);

            // --- 957 ---
            var combat = Get("MagiaEngineer946.Combat.cs");
            var vis = Get("MagiaEngineer956.Visual.cs");
            // core956 holds the base MagiaEngineer946.cs text; checks below look there for aim
            // hooks, config keys and KindOf.
            var core956 = Get("MagiaEngineer946.cs");
            var g956 = Get("MagiaEngineer956Geom.cs");
            var eng957 = Get("MagiaEngineer957Rules.cs");
            var rules956 = Get("MagiaEngineer956Rules.cs");
            // Here t956 is the test-hooks file, not the texture source that t956 holds in the 956
            // runner.
            var t956 = Get("MagiaEngineer956.TestHooks.cs");
            var sceneTest = Get("MagiaSwiat955.Test956.cs");
            var aim = Get("MagiaEngineer957.AimArm.cs");
            var swarm = Get("MagiaEngineer957.RojSwarm.cs");
            // Confirms that the three 957-only sources were supplied with real text; the
            // thresholds only demand a non-trivial file.
            T(eng957.Length > 500 && aim.Length > 500 && swarm.Length > 300, "źródła 957 w słowniku");

            // 1) Celownik: kierunek pocisku z trafienia promienia za siatkę.
            T(combat.Contains("AimShot(") && combat.Contains("MagiaEngineer957Rules.ShotDir")
              && combat.Contains("GameCamera.instance") && combat.Contains("ViewportPointToRay"),
                "strzał z punktu pod celownikiem (promień ze środka kamery)");
            // Either form passes: combat referring to AimMinRange, or the 957 rules declaring it
            // as exactly 2.5f with that spacing.
            T(combat.Contains("AimMinRange") || eng957.Contains("AimMinRange = 2.5f"),
                "min. 2,5 m, żeby bliski obiekt nie zrzucał strzału w bok");
            // 2) Salwa Roju: ładowanie, ogrom, granica.
            T(combat.Contains("TickRoj(") && combat.Contains("FireSalvo(") && combat.Contains("Eng957RojSwarm")
              && combat.Contains("ChargeCount"),
                "Rój: ładowanie salwy i puszczenie stożka");
            // 3) Kolejka kliknięcia podczas odpalania.
            T(combat.Contains("s_pendingZ") && combat.Contains("s_pendingS"),
                "bufor kliknięcia Żądła i Szronnicy");
            // 4) Pocisk rąbie przeszkody (trafienie „near”, maski z Hitboxem i Default_small).
            T(combat.Contains("MagiaWorldHit.HitNear") && combat.Contains("ChopOf")
              && combat.Contains("Default_small") && combat.Contains("hitbox"),
                "pocisk rąbie drzewa/krzaki i ma pełną maskę zderzeń");
            // 6) Ściana ma wysokość; trzy poprawki trafienia.
            T(combat.Contains("HitWall(") && combat.Contains("WallTouches") && combat.Contains("TarczaPierceFrac")
              && combat.Contains("first"),
                "ściana tarczy: kontakt płyty, kłucie+cięcie, pierwszy tyk od razu");
            // 7) Ślady pocisków, wylot z broni i emisja.
            T(combat.Contains("TrailRenderer") && vis.Contains("TryMuzzleWorld") && vis.Contains("_EmissionColor"),
                "ślady pocisków, wylot z broni, emisja siatki");
            // 8) Uniesienie ręki.
            T(aim.Contains("Eng957AimArm") && aim.Contains("Snap(") && core956.Contains("AimFireHeld")
              && core956.Contains("Eng957AimArm.Ensure"),
                "uniesienie ręki Żądła i Roju");
            // 9a) Gromnica: kula i łuk.
            var orb = Get("MagiaEngineer957.GromnicaOrb.cs");
            var bolt = Get("MagiaEngineer957.GromnicaBolt.cs");
            T(orb.Contains("Eng957GromnicaOrb") && bolt.Contains("Eng957GromnicaBolt") && bolt.Contains("LineRenderer"),
                "Gromnica: obracająca się kula z iskrami i postrzępiona błyskawica");
            // 9b) Błyskawica ma przerywać się i rozgałęziać; iskry z modelu.
            T(bolt.Contains("Flicker(") && bolt.Contains("Jagged(") && bolt.Contains("MR957_GromRdzen")
              && bolt.Contains("GromBoltFlicker"),
                "błyskawica: poszarpany łuk, rdzeń+poświata, migotanie w czasie");
            T(orb.Contains("ParticleSystemRenderMode.Stretch") && orb.Contains("GromSparkSize")
              && vis.Contains("BackRojPos") && vis.Contains("BackGromPos"),
                "iskry wydłużone i widoczne; Rój i Gromnica z własną pozą attach_back");
            // 10) Lampa Ognia: mierzony korpus, latarnia: opaska nie w stopie.
            var lamp = Get("MagiaWyglad955.cs");
            var fit = Get("MagiaLawaFit955Rules.cs");
            var platery = Get("MagiaRunWyglad952.cs");
            T(lamp.Contains("HarvestLampBody") && lamp.Contains("BakeMesh(baked, false)")
              && lamp.Contains("PlaceLavaFootBand") && fit.Contains("FootBand("),
                "lampa: pomiar całego korpusu (nie tylko złota) i dolny pierścień nad stopą");
            // An ordinal search locates the start of the LatarniaLawa method text exactly,
            // independent of culture; it gives -1 if the method is absent.
            int ll = platery.IndexOf("static void LatarniaLawa", StringComparison.Ordinal);
            // The end marker is searched only from the start marker onward, so the slice runs to
            // the next Sztandar method rather than to an earlier one.
            int ls = ll >= 0 ? platery.IndexOf("static void Sztandar", ll, StringComparison.Ordinal) : -1;
            // If either marker is missing or they are in the wrong order, the slice is empty, and
            // the positive 0.048f check then fails instead of passing.
            var lat = ll >= 0 && ls > ll ? platery.Substring(ll, ls - ll) : "";
            // Because the check is scoped to the slice, the 0.048f and 0.005f offsets are judged
            // only inside LatarniaLawa; the same literals elsewhere in the file do not affect the
            // result.
            T(lat.Contains("b.min.y + 0.048f") && !lat.Contains("b.min.y + 0.005f"),
                "952: domyślna opaska lampy z lawą nie siedzi już w stopie");

            // --- 957: Gromnica (kula, ładowanie, trafienie) ---
            T(combat.Contains("FireGrom(") && combat.Contains("CastLightning(") && combat.Contains("m_hitCollider = col")
              && combat.Contains("MineRock5") && combat.Contains("m_pickaxe"),
                "Gromnica: przenikający promień, drzewa i skały, MineRock5 z m_hitCollider");
            // These checks call Get inline instead of caching the text; each call normalizes the
            // file again and returns the same text.
            T(Get("MagiaEngineer946.Items.cs").Contains("GromPrefab") && Get("MagiaEngineer946.Items.cs").Contains("m_lightning")
              && Get("MagiaEngineer946.Station.cs").Contains("GromKeyV3")
              && Get("MagiaEngineer946Rules.cs").Contains("GromnicaPrzepisV1"),
                "Gromnica: receptura na Runicznym kowadle, piorun+rąb+kilof na przedmiocie");
            T(eng957.Contains("GromLightningTap") && eng957.Contains("GromPickaxe") && eng957.Contains("ChargeT(")
              && eng957.Contains("GromHoverX"),
                "reguły 957: ładowanie, piorun, kilof, pozycja kuli nad dłonią");
            T(g956.Contains("MR956_PierscienZewn") && g956.Contains("MR956_PierscienWewn")
              && vis.Contains("Eng957GromnicaOrb"),
                "bryła: dwa pierścienie i podpięty efekt kuli");
            T(core956.Contains("KindOf") && core956.Contains("Gromnica") && Get("MagiaEngineer956Rules.cs").Contains("GromWear"),
                "kind 5, zużycie Gromnicy");
            T(t956.Contains("FireGrom") && combat.Contains("TestGromCharging")
              && sceneTest.Contains("GromPrefab") && sceneTest.Contains("_blyskawica") && sceneTest.Contains("kruszenia skał"),
                "świat testowy: kucie, ładowanie, błyskawica, drzewo i skała");
            T(Get("MagiaEngineer946Rules.cs").Contains("GromReqsDefault") && Get("MagiaEngineer946Rules.cs").Contains("Silver:3:1"),
                "przepis Gromnicy: żelazo, miedź, kryształ, srebro");

            // --- 957: poprawki pocisków i tarczy ---
            T(g956.Contains("MagiaEngineer957Rules.RojNeedleScale") && g956.Contains("MagiaEngineer957Rules.ZadloStingerScale"),
                "siatki pocisków przeskalowane w 957");
            // Either the new literal key name in the core file or a reference to the 957 rules'
            // key constant satisfies the check.
            T(core956.Contains("ZadloStrzalyNaSekundeV2") || core956.Contains("MagiaEngineer957Rules.ZadloRpsKey"),
                "nowe klucze configu V2 (kadencja i odległość ściany)");
            // Matches the literal MaxBolts = 24 exactly, spacing included.
            T(combat.Contains("MaxBolts = 24"), "limit pocisków pod salwę 16 igieł");
            T(rules956.Contains("StaffHandRotY") && vis.Contains("StaffHandRot") && vis.Contains("GunHandRot"),
                "chwyt Szronnicy: obrót modelu pod attach (nie tożsamość)");

            // Test ściany: pomiar na żywym pierwiastku i nowo namierzony cel.
            T(t956.Contains("TestWallPos") && t956.Contains("TestWallHas")
              && sceneTest.Contains("TestWallHas") && sceneTest.Contains("świeżego Greylinga"),
                "test ściany: żywy pierwiastek i nowy Greyling przy płycie");

            // Obie podróże promienia liczą kierunek tarczy tą samą funkcją.
            int wd = combat.IndexOf("static Vector3 WallFwd", StringComparison.Ordinal);
            int wp = wd >= 0 ? combat.IndexOf("static void WallPulse", wd, StringComparison.Ordinal) : -1;
            var wallFwd = wd >= 0 && wp > wd ? combat.Substring(wd, wp - wd) : "";
            // An empty slice fails the GetLookDir requirement, so a renamed or moved WallFwd is
            // reported rather than passing the ban.
            T(wallFwd.Contains("GetLookDir()") && wallFwd.IndexOf("GameCamera.instance", StringComparison.Ordinal) < 0,
                "ściana: GetLookDir, bez kadru GameCamera");

            // --- 957: strzały, trafienia, grom i gaśnięcie tarczy — dźwięki ---
            var feel = Get("MagiaEngineer957.Feel.cs");
            // The 800-character floor makes sure the Feel source was supplied before its snippets
            // are checked.
            T(feel.Length > 800 && feel.Contains("Eng957Feel") && feel.Contains("PlayShot") && feel.Contains("PlayImpact")
              && feel.Contains("PlayGromThunder") && feel.Contains("WallExpiry"),
                "Feel 957: strzały, trafienia, grom i gaśnięcie tarczy");
            T(feel.Contains("ZSFX") && feel.Contains("ZRoutedRpc") && feel.Contains("MR_Eng957Impact")
              && feel.Contains("mr_eng957_loop"),
                "dźwięki sieciowe: RPC trafienia, pętle przez ZDO, ZSFX");
            T(combat.Contains("Eng957Feel.PlayShot") && combat.Contains("Eng957Feel.PlayImpact")
              && combat.Contains("Eng957Feel.Kick") && combat.Contains("Eng957Feel.WallExpiry")
              && combat.Contains("Eng957Feel.RegisterRpc"),
                "Combat: podpięte dźwięki, odrzut i gaśnięcie");
            // IndexOf below zero is an ordinal absence test; both sound names must be missing from
            // combat for the check to hold.
            T(combat.IndexOf("sfx_turret_fire", StringComparison.Ordinal) < 0
              && combat.IndexOf("sfx_crossbow_fire", StringComparison.Ordinal) < 0,
                "bez dźwięków wieżyczki i kuszy — osobne, runiczne brzmienie");
            // Odrzut i gaśnięcie: reguły, klucze configu, kamera, ramię, pchnięcie.
            T(eng957.Contains("KickPitchDeg") && eng957.Contains("WeaponKickMeters") && eng957.Contains("CanExpiryHit")
              && eng957.Contains("SfxZadloShot") && eng957.Contains("TarczaGasniecieObrazeniaV1"),
                "reguły: odrzut, listy sfx i gaśnięcie tarczy");
            T(eng957.Contains("OdrzutKameraV1") && eng957.Contains("OdrzutGromnicaV1") && eng957.Contains("TarczaGasniecieOdpychanieV1")
              && eng957.Contains("DzwiekiGlosnoscV1") && core956.Contains("OdrzutKameraCfg")
              && core956.Contains("TarczaGasnieciePushCfg") && core956.Contains("DzwiekiGlosnoscCfg"),
                "klucze configu odrzutu, pchnięcia i głośności");
            T(aim.Contains("Punch(") && vis.Contains("WeaponKickMeters") && feel.Contains("Eng957CamKick")
              && feel.Contains("AddShake") && feel.Contains("ApplyPushback"),
                "odrzut: kamera, ramię, wstrząs i pchnięcie gracza");
            // Combat must call WallExpiry both with Player.m_localPlayer and with null, covering
            // the owner path and the effect-only path that the label describes.
            T(feel.Contains("IsValidEnemy") && feel.Contains("IsPetOrSummon")
              && combat.Contains("WallExpiry(Player.m_localPlayer") && combat.Contains("WallExpiry(null,"),
                "gaśnięcie: obrażenia tylko u właściciela, bez graczy i oswojonych; u innych tylko efekt");
            T(feel.Contains("ZLog.Log") && feel.Contains("dźwięk "), "log dźwięków do weryfikacji w grze");

            // --- 957: przyrost z jakością, poza Gromnicy, iskry ---
            var items = Get("MagiaEngineer946.Items.cs");
            // The first snippet requires the per-level values to start from a freshly created
            // damage-types object; the rest require each weapon's per-level constant to be
            // referenced.
            T(items.Contains("m_damagesPerLevel = new HitData.DamageTypes()") && items.Contains("ZadloPiercePerLevel")
              && items.Contains("RojPiercePerLevel") && items.Contains("GromLightningPerLevel")
              && items.Contains("SzronFrostPerLevel") && items.Contains("m_blockPowerPerLevel")
              && items.Contains("TarczaBlockPerLevel"),
                "Items: m_damagesPerLevel i blok tarczy rosną z jakością (po wyczyszczeniu przyrostu kuszy)");
            T(combat.Contains("QualityOf(weapon)") && combat.Contains("LightningOf(charge, qg)") && combat.Contains("GromChopOf(qg")
              && combat.Contains("AtQuality(ZadloPierce") && combat.Contains("AtQuality(RojDmg")
              && combat.Contains("AtQuality(SzronFrost") && combat.Contains("wallDps") && combat.Contains("ShieldQuality("),
                "Combat: pocisk, błyskawica i kontakt tarczy biorą m_quality założonej broni");
            // Pins the per-level literals in the 957 rules exactly; changing one value there
            // without updating this check makes it fail.
            T(eng957.Contains("ZadloPiercePerLevel = 2f") && eng957.Contains("ZadloFirePerLevel = 3f")
              && eng957.Contains("GromLightningPerLevel = 10f") && eng957.Contains("TarczaDpsPerLevel = 1f")
              && eng957.Contains("AtQuality(") && eng957.Contains("LightningOf(float t, int quality)"),
                "reguły: przyrost Q2–Q4 zgodny z podpowiedzią kuźni");
            T(eng957.Contains("AimIdleGrom") && eng957.Contains("AimTarget(") && aim.Contains("StepToward")
              && aim.Contains("AimTarget(k, fire)"),
                "Gromnica: poza spoczynku unosi dłoń, kula nad palma");
            T(orb.Contains("Eng957SparkUtil") && orb.Contains("SoftGlow")
              && Get("MagiaEngineer957.GromnicaBolt.cs").Contains("Eng957SparkUtil.Mat"),
                "iskry: miękka okrągła tekstura zamiast zielonych kwadratów");

            // As in the 956 runner, checks is the number of T calls, and detail is OK only when
            // fail is zero.
            checks = n;
            detail = fail == 0 ? "OK" : sb.ToString();
            return fail == 0;
        }
    }
}
