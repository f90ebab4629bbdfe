/*
 * Links Thurisaz spike hits to the caster's Kenaz fire zones and Tiwaz seal zones. Tick runs every
 * frame: every 0.2 s, Scan pins the richest charged zone of each kind that contains the player. A
 * bond is ready while its pinned zone holds more than 1 Eitr and the synergy switch allows it.
 * OnEnemyHit, for the local player only, applies burning or slow and opens a one-second "used"
 * window. While charging or inside that window, Tick builds up Eitr debt, which Flush pays out of
 * the zone every 0.25 s.
 */
using System;
using UnityEngine;

namespace RuneOfThurisaz
{
    /// <summary>
    /// Więzi Thurisaz: gdy gracz stoi w naładowanej strefie ognia (Kenaz) lub pieczęci (Tiwaz), trafienia kolcami
    /// dodatkowo podpalają lub spowalniają wrogów. Czas użycia więzi drenuje Eitr z danej strefy
    /// (<c>SetPouredLocal</c>).
    /// </summary>
    internal static class ThurisazBonds
    {
        /// <summary>
        /// Key for both MagiaHintHud.Set and Clear, so this hint line can be updated or removed
        /// without touching other hints.
        /// </summary>
        public const string HintId = "thurisaz.bond";
        /// <summary>
        /// Scan cadence in seconds; the same 0.2 value is also passed as the slow fraction for
        /// heavy targets in OnEnemyHit.
        /// </summary>
        private const float ScanInterval = 0.2f;
        private const float UsedWindowSec = 1f;
        private const float FlushInterval = 0.25f;

        /// <summary>
        /// Pinned zones, replaced only by Scan and cleared by Reset; the Ready checks and the
        /// flushes read them between scans.
        /// </summary>
        private static RuneOfKenaz.FireZone s_kenaz;
        private static RuneOfTiwaz.SealZone s_tiwaz;
        private static float s_nextScan;
        private static float s_kenazUsedUntil;
        private static float s_tiwazUsedUntil;
        /// <summary>
        /// Eitr owed to each pinned zone, added every frame in Tick and zeroed by the matching
        /// Flush.
        /// </summary>
        private static float s_kenazDebt;
        private static float s_tiwazDebt;
        private static float s_nextFlush;

        /// <summary>
        /// The pool is re-read on every access, so a zone drained to 1 or below stops the bond at
        /// once, not at the next scan.
        /// </summary>
        internal static bool KenazReady =>
            s_kenaz != null && IsCharged(s_kenaz.PouredEitr) && MagiaRuniczna.MagiaSynergy.ThurisazKenazEnabled();
        internal static bool TiwazReady =>
            s_tiwaz != null && IsCharged(s_tiwaz.PouredEitr) && MagiaRuniczna.MagiaSynergy.ThurisazTiwazEnabled();

        /// <summary>
        /// The test is strictly greater than 1: a pool of exactly 1 is not charged.
        /// </summary>
        private static bool IsCharged(float pool) => pool > 1f;

        /// <summary>Wywoływane per klatka ze <see cref="RuneOfThurisazPlugin.Update"/>. Więź liczy się jako użyta
        /// w trakcie ładowania albo do 1s po trafieniu.</summary>
        internal static void Tick(Player p, bool runeEquipped, bool charging)
        {
            // A missing or dead player flushes pending debt into the current zones before
            // unpinning them, so accrued drain is not lost.
            if (p == null || p.IsDead()) { Reset(); return; }

            float now = Time.time;
            if (now >= s_nextScan)
            {
                s_nextScan = now + ScanInterval;
                Scan(p);
            }

            // "In use" means the bond is ready and either the rune is charging or a hit landed
            // less than a second ago.
            bool kenazCache = KenazReady && (charging || now < s_kenazUsedUntil);
            bool tiwazCache = TiwazReady && (charging || now < s_tiwazUsedUntil);

            // Drenaż: podczas użycia więzi narasta dług Eitru, spłacany okresowo ze strefy.
            float drainPerSec = MagiaRuniczna.MagiaSynergy.ThurisazBondDrainPerSec();
            // Example: with a drain of 2 per second at 60 fps, each frame adds about 0.033, so a
            // flush after 0.25 s removes about 0.5 Eitr.
            if (kenazCache) s_kenazDebt += drainPerSec * Time.deltaTime;
            if (tiwazCache) s_tiwazDebt += drainPerSec * Time.deltaTime;

            if (now >= s_nextFlush)
            {
                s_nextFlush = now + FlushInterval;
                Flush();
            }

            // Stan do hinta: gotowa więź przy założonej runie lub aktywne użycie.
            bool bondKenaz = (KenazReady && runeEquipped) || kenazCache;
            // The hint shows a ready bond only while the rune is equipped, but an active use shows
            // even without it.
            bool bondTiwaz = (TiwazReady && runeEquipped) || tiwazCache;

            string label = MagiaRuniczna.MagiaSynergy.ThurisazBondLabel(bondKenaz, bondTiwaz);
            // The hint is cleared when the label is null or the ShowHint setting exists and is
            // off, so turning the setting off removes a hint already shown.
            if (label != null && (MagiaRuniczna.MagiaSynergy.ShowHint == null || MagiaRuniczna.MagiaSynergy.ShowHint.Value))
            {
                // Warm gold while a bond is in use, pale violet when it is only ready.
                string col = (kenazCache || tiwazCache) ? "#FFD08A" : "#D8C8FF";
                MagiaRuniczna.MagiaHintHud.Set(HintId, $"<color={col}>{label}</color>", 38f);
            }
            else MagiaRuniczna.MagiaHintHud.Clear(HintId);
        }

        private static void Reset()
        {
            Flush();
            s_kenaz = null;
            s_tiwaz = null;
            try { MagiaRuniczna.MagiaHintHud.Clear(HintId); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBonds.Reset#1", ex); }
        }

        private static void Scan(Player p)
        {
            // Zones owned by another player are skipped; an owner id of 0 counts as unowned and is
            // accepted.
            long pid = p.GetPlayerID();
            Vector3 pos = p.transform.position;

            RuneOfKenaz.FireZone kenaz = null;
            try
            {
                // If enumeration throws, the candidate becomes null, which unpins the Kenaz zone
                // in the step below.
                foreach (var fz in RuneOfKenaz.FireZone.s_all)
                {
                    if (fz == null || !fz.IsActive || fz.IsDispelling) continue;
                    long owner = fz.OwnerPid;
                    if (owner != 0 && owner != pid) continue;
                    if (!IsCharged(fz.PouredEitr)) continue;
                    if (!fz.ContainsPoint(pos)) continue;
                    // When charged zones overlap, the one with the largest Eitr pool wins.
                    if (kenaz == null || fz.PouredEitr > kenaz.PouredEitr) kenaz = fz;
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBonds.L91", ex); kenaz = null; }

            RuneOfTiwaz.SealZone tiwaz = null;
            try
            {
                foreach (var sz in RuneOfTiwaz.SealZone.s_all)
                {
                    if (sz == null || !sz.IsActive || sz.IsDispelling) continue;
                    long owner = sz.OwnerPid;
                    if (owner != 0 && owner != pid) continue;
                    if (!IsCharged(sz.PouredEitr)) continue;
                    if (!sz.ContainsPoint(pos)) continue;
                    if (tiwaz == null || sz.PouredEitr > tiwaz.PouredEitr) tiwaz = sz;
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBonds.L104", ex); tiwaz = null; }

            // Spłukaj debet zapisywany do poprzedniego obiektu, zanim przypniesz nowy.
            if (kenaz != s_kenaz) { FlushKenaz(); s_kenaz = kenaz; }
            if (tiwaz != s_tiwaz) { FlushTiwaz(); s_tiwaz = tiwaz; }
        }

        private static void Flush() { FlushKenaz(); FlushTiwaz(); }

        private static void FlushKenaz()
        {
            // The debt is taken and zeroed before the zone is checked, so debt owed to a null,
            // inactive or dispelling zone is dropped. Example: pool 5, debt 0.5 gives 4.5; pool
            // 0.3, debt 0.5 clamps to 0.
            if (s_kenazDebt <= 0.0001f) return;
            float d = s_kenazDebt;
            s_kenazDebt = 0f;
            try
            {
                if (s_kenaz != null && s_kenaz.IsActive && !s_kenaz.IsDispelling)
                {
                    // spłata długu z Eitru strefy Kenaz
                    s_kenaz.SetPouredLocal(Mathf.Max(0f, s_kenaz.PouredEitr - d));
                    // Stats are credited the full debt even when the clamp removed less from the
                    // pool.
                    MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Thurisaz, d);
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBonds.FlushKenaz#1", ex); }
        }

        private static void FlushTiwaz()
        {
            if (s_tiwazDebt <= 0.0001f) return;
            float d = s_tiwazDebt;
            s_tiwazDebt = 0f;
            try
            {
                if (s_tiwaz != null && s_tiwaz.IsActive && !s_tiwaz.IsDispelling)
                {
                    // spłata długu z Eitru strefy Tiwaz
                    s_tiwaz.SetPouredLocal(Mathf.Max(0f, s_tiwaz.PouredEitr - d));
                    MagiaRuniczna.MagiaRuneStats.AddEitr(MagiaRuniczna.MagiaRuneId.Thurisaz, d);
                }
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBonds.FlushTiwaz#1", ex); }
        }

        /// <summary>Entry point z <see cref="PressureWave.Fire"/>: wywoływane dla trafionego wroga; nakłada efekty
        /// aktywnych więzi bezpośrednio.</summary>
        internal static void OnEnemyHit(Character ch, Player mage, bool fromWall, float share = 1f)
        {
            // Dead targets and hits without a caster get no bond effects.
            if (ch == null || ch.IsDead() || mage == null) return;
            if (mage != Player.m_localPlayer) return;                 // tylko lokalna pętla

            float now = Time.time;
            // Uses the zone pinned by the last Scan. Example: share 0.2 gives 3·0.2 = 0.6 fire;
            // share 0.1 gives 0.3, raised to 0.5; a wall hit always gives 2.
            if (KenazReady)
            {
                // podpalenie: stała porcja przy ścianie, inaczej wg udziału trafienia (min 0.5)
                ApplyBurning(ch, fromWall ? 2f : Mathf.Max(0.5f, 3f * Mathf.Clamp01(share)));
                // Opens the one-second window in which Tick keeps draining Eitr even after
                // charging stops.
                s_kenazUsedUntil = now + UsedWindowSec;
            }
            if (TiwazReady)
            {
                // Heavy or boss targets get fraction 0.2 and other targets get 0.4; duration is 2
                // s from a wall, 3.5 s otherwise.
                bool heavy = MagiaRuniczna.MagiaHostileFilter.IsHeavyOrBoss(ch);
                // spowolnienie: 40% na zwykłych, słabsze na ciężkich
                ApplySlow(ch, heavy ? ScanInterval : 0.4f, fromWall ? 2f : 3.5f);
                s_tiwazUsedUntil = now + UsedWindowSec;
            }
        }

        private static void ApplyBurning(Character ch, float fireStack)
        {
            try
            {
                SEMan sem = ch.GetSEMan();
                if (sem == null) return;
                // Get-or-create: the burning effect is fetched again after adding it, and fire
                // added to an existing effect is at least 0.5.
                var existing = sem.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                if (existing == null)
                {
                    sem.AddStatusEffect(SEMan.s_statusEffectBurning, false, 0, 0f, -1);
                    existing = sem.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                }
                if (existing != null) existing.AddFireDamage(Mathf.Max(0.5f, fireStack));
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBonds.ApplyBurning#1", ex); }
        }

        /// <summary>
        /// Same get-or-create pattern for the Thurisaz bleed effect: each call restarts its timer,
        /// then sets rate, length and source.
        /// </summary>
        internal static void ApplyBleed(Character ch, Player mage, float dps, float dur)
        {
            try
            {
                SEMan sem = ch.GetSEMan();
                if (sem == null) return;
                var existing = sem.GetStatusEffect(SE_ThurisazBleed.Hash) as SE_ThurisazBleed;
                if (existing == null)
                {
                    sem.AddStatusEffect(SE_ThurisazBleed.Hash, false, 0, 0f, -1);
                    existing = sem.GetStatusEffect(SE_ThurisazBleed.Hash) as SE_ThurisazBleed;
                }
                if (existing == null) return;                      // instance nie tworzona — next OnEnemyHit ponowi

                // odświeżenie czasu trwania razem z nową porcją
                existing.ResetTime();
                // Configure runs after ResetTime, so the new dps and duration apply to the
                // restarted timer.
                existing.Configure(dps, dur, mage);
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBonds.ApplyBleed#1", ex); }
        }

        internal static void ApplySlow(Character ch, float fraction, float seconds)
        {
            try
            {
                SEMan sem = ch.GetSEMan();
                if (sem == null) return;
                var existing = sem.GetStatusEffect(SE_ThurisazSlow.Hash) as SE_ThurisazSlow;
                if (existing == null)
                {
                    sem.AddStatusEffect(SE_ThurisazSlow.Hash, false, 0, 0f, -1);
                    existing = sem.GetStatusEffect(SE_ThurisazSlow.Hash) as SE_ThurisazSlow;
                }
                if (existing == null) return;                      // instance nie tworzona — next OnEnemyHit ponowi

                existing.ResetTime();                              // odświeżenie przy każdym kolejnym trafieniu
                // The duration is floored at 0.5 s before it is merged into the existing slow
                // effect.
                existing.Merge(fraction, Mathf.Max(0.5f, seconds));
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("ThurisazBonds.ApplySlow#1", ex); }
        }
    }
}
