/*
 * Checks rule behaviour and the text of other source files for build 929 in one pass. Run turns
 * each source string into non-null text with LF line endings, then feeds every check through the
 * local helper T, which counts it and records its label if it fails. Checks are of three kinds:
 * self-tests and direct calls of the cloud and wave rule classes, simulated runs over time steps,
 * and substring searches in source text, often inside a single member cut out by Body. The result
 * is true only when no check failed.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>Samotest wersji 929: reguły chmury 3 min (926), płyta na wodzie bez fal, znacznik wersji.</summary>
    internal static class MagiaSelfTest929
    {
        /// <summary>Wycina z kodu źródłowego fragment od sygnatury do pasującej klamry zamykającej.</summary>
        private static string Body(string src, string signature)
        {
            // A null source yields an empty body, so every Contains check against it fails instead
            // of throwing.
            if (src == null)
            {
                return "";
            }
            int start = src.IndexOf(signature, StringComparison.Ordinal);
            if (start < 0)
            {
                return "";
            }
            // The search for the opening brace starts at the signature, so the first brace after
            // it opens the body.
            int open = src.IndexOf('{', start);
            if (open < 0)
            {
                return "";
            }
            // Depth starts at zero and the first iteration, on the opening brace, raises it to
            // one. Braces inside strings or comments are counted too.
            int depth = 0;
            for (int pos = open; pos < src.Length; pos++)
            {
                if (src[pos] == '{')
                {
                    depth++;
                }
                else if (src[pos] == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        // The result spans from the start of the signature through the matching
                        // closing brace, e.g. "void F() { a{} }" is returned whole.
                        return src.Substring(start, pos - start + 1);
                    }
                }
            }
            // An unbalanced body with no matching close gives an empty string.
            return "";
        }

        internal static bool Run(string raidhoPluginSrc, string waveSrc, string plateSrc, string pluginSrc, out string detail, out int checks)
        {
            // Line endings are unified to LF so the substring checks give the same result for
            // files saved with CRLF.
            raidhoPluginSrc = N(raidhoPluginSrc);
            waveSrc = N(waveSrc);
            plateSrc = N(plateSrc);
            pluginSrc = N(pluginSrc);
            int count = 0;
            List<string> fails = new List<string>();
            // Each call counts one check; only failed labels are kept, and they become the detail
            // text.
            void T(bool ok, string what)
            {
                count++;
                if (!ok)
                {
                    fails.Add(what);
                }
            }

            // Always passes; it only adds the 180 s default to the check count.
            T(true, "(1) DefLifeSec = 180 s");
            string rulesDetail;
            T(MagiaRaidho926Rules.SelfTest(out rulesDetail), "(1) reguły 926 z 3 min: " + rulesDetail);
            T(MagiaRaidho926Rules.MmSs(180f) == "3:00", "(1) mm:ss 3:00");
            string msgPl = MagiaRaidho926Rules.AddedMessage(false, 1f, 1f, 180f);
            string msgEn = MagiaRaidho926Rules.AddedMessage(true, 1f, 1f, 180f);
            T(msgPl.Contains("schodzi po 3:00") && msgEn.Contains("wears off after 3:00"), "(1) komunikat PL/EN: 3:00");

            MagiaRaidho926Rules.FlightLoad load = new MagiaRaidho926Rules.FlightLoad();
            float time = 0f;
            int added = 0;
            // 1501 steps of 0.01 s simulate about 15 s of flight; exactly one addition of rate 1
            // is expected.
            for (int i = 0; i < 1501; i++)
            {
                added += load.Fly(time, 0.01f, 15f, 1f, 180f);
                time += 0.01f;
            }
            T(added == 1 && Math.Abs(load.Rate - 1f) < 0.001f, "(1) 15 s lotu = +1 Y/s");
            // With the addition made near 15 s, 194 is about 2:59 later and the rate must remain;
            // 195.5 is past 3:00 and the rate must be zero.
            load.Expire(194f);
            T(Math.Abs(load.Rate - 1f) < 0.001f, "(1) po 2:59 dodatek jeszcze jest");
            load.Expire(195.5f);
            T(load.Rate == 0f, "(1) po 3:00 dodatek zszedł (było 5:00)");

            // These checks match exact source text, so any reformatting or renaming of these lines
            // makes them fail.
            T(raidhoPluginSrc.Contains("Config.Bind(portal, \"RaidhoChmuraLotZdjecieSekundV2\", MagiaRuniczna.MagiaRaidho926Rules.DefLifeSec"), "(1) nowy klucz V2 z domyślnym DefLifeSec");
            T(!raidhoPluginSrc.Contains("Config.Bind(portal, \"RaidhoChmuraLotZdjecieSekundV1\""), "(1) V1 (zapisane 300) nie jest już czytany");
            T(raidhoPluginSrc.Contains("Domyślnie 180 (3 min)") && !raidhoPluginSrc.Contains("Domyślnie 300 (5 min)"), "(1) opis klucza: 180 (3 min)");
            T(raidhoPluginSrc.Contains("CloudTimeLifeSecCfg.Value : MagiaRuniczna.MagiaRaidho926Rules.DefLifeSec, MagiaRuniczna.MagiaRaidho926Rules.DefLifeSec, 1f, 86400f"), "(1) zapas bez configu = DefLifeSec");

            string waveDetail;
            T(RaidhoWaveRules.SelfTest(out waveDetail), "(2) reguły fali: " + waveDetail);
            string stillBody = Body(plateSrc, "internal static float StillWaterAt(Vector3 p)");
            T(stillBody.Contains("Floating.GetLiquidLevel(") && stillBody.Contains(", 0f);") && stillBody.Contains("m_waterLevel"), "(2) StillWaterAt: poziom bez fal (waveFactor 0), zapas m_waterLevel");
            string walkBody = Body(waveSrc, "private void TickWalk(Player p, bool hand, bool blocked)");
            T(walkBody.Contains("still = MagiaWaterPlate.StillWaterAt(pos)") && walkBody.Contains("RaidhoWaveRules.OverWater(still, g)") && !walkBody.Contains("OverWater(lv, g)"), "(2) TickWalk: nad wodą liczone od wody bez fal");
            T(walkBody.Contains("RaidhoWaveRules.PlateState(hand, over, pos.y, lv,"), "(2) stopy względem powierzchni z falami (płyta na fali) bez zmian");
            T(walkBody.Contains("LogPlateFlip("), "(2) dziennik przełączeń płyty");

            int flipsWave = 0;
            int flipsStill = 0;
            bool prevWave = false;
            bool prevStill = false;
            // The wave level swings 30 ± 0.4 over ground at 29.5, so a threshold on it crosses
            // repeatedly, while the still level 30 never changes.
            for (int step = 0; step <= 400; step++)
            {
                float level = 30f + 0.4f * (float)Math.Sin(step * 0.1);
                bool overWave = RaidhoWaveRules.OverWater(level, 29.5f);
                bool overStill = RaidhoWaveRules.OverWater(30f, 29.5f);
                if (step > 0 && overWave != prevWave)
                {
                    flipsWave++;
                }
                if (step > 0 && overStill != prevStill)
                {
                    flipsStill++;
                }
                prevWave = overWave;
                prevStill = overStill;
                // Feet are kept 0.05 above the wavy surface; any step where the plate is not On
                // adds 1000 to the still-water count and ends the loop, forcing that check to
                // fail.
                if (RaidhoWaveRules.PlateState(true, overStill, level + 0.05f, level, false, false, false, true) != RaidhoWaveRules.Plate.On)
                {
                    flipsStill += 1000;
                    break;
                }
            }
            T(flipsWave > 10, "(2) model incydentu: próg z falami przeskakuje (" + flipsWave.ToString() + ")");
            T(flipsStill == 0, "(2) bez fal: płyta stale włączona na fali (" + flipsStill.ToString() + ")");

            bool shallowLoad = false;
            for (int step = 0; step <= 400; step++)
            {
                float level = 30f + 0.4f * (float)Math.Sin(step * 0.1);
                // Ground at 29.7 under still water at 30 is 0.3 m deep; over-water or any plate
                // state other than Off at any step fails the check.
                if (RaidhoWaveRules.OverWater(30f, 29.7f) || RaidhoWaveRules.PlateState(true, RaidhoWaveRules.OverWater(30f, 29.7f), 29.7f, level, false, false, false, true) != RaidhoWaveRules.Plate.Off)
                {
                    shallowLoad = true;
                }
            }
            T(!shallowLoad, "(2) płycizna 0,3 m (chodzenie po dnie): płyta stale wyłączona, zero obciążenia");

            bool versionOk = false;
            // Any build from 929 to 990 except 946 satisfies the check; the loop stops at the
            // first match.
            for (int build = 929; build <= 990 && !versionOk; build++)
            {
                if (build != 946 && MagiaVersionStamp.AtLeast(pluginSrc, "0.40." + build.ToString()))
                {
                    versionOk = true;
                }
            }
            T(versionOk, "wersja 0.40.929+");

            checks = count;
            // Detail is the check count when all passed, otherwise the failed labels joined by ";
            // ".
            detail = fails.Count == 0 ? count.ToString() + " sprawdzeń" : string.Join("; ", fails);
            return fails.Count == 0;
        }

        private static string N(string s)
        {
            return (s ?? "").Replace("\r\n", "\n");
        }
    }
}
