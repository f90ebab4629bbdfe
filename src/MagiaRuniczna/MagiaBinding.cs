/*
 * Runs a timed fire-wave spell as a coroutine and keeps small rule helpers for server verdicts,
 * refunds and held-press glyph casting. PozogaRun reads its settings once, may scan the world for
 * trees, then goes through twelve half-second steps. Between steps it advances felling every
 * frame; at each step it burns characters inside the growing wave radius and ticks the world
 * effects. One Cast object carries the world state through every MagiaPozogaWorld call and feeds
 * the closing log line. The glyph helpers accept ids from 24 up only on a confident match, and a
 * Hold struct turns a held button into a single trigger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    public static partial class MagiaBindrune
    {
        // Pożoga: 12 fal co 0,5 s od środka; stwory dostają ogień, drzewa, gniazda i mięso obsługuje MagiaPozogaWorld.
        internal static IEnumerator PozogaRun(int level, Vector3 center, Player p, long pid)
        {
            // Every timing is measured from this moment: step k waits until start + 0.5·k s, so
            // step 12 lands 6 s after the cast whatever the frame rate.
            float start = Time.time;
            // Settings are read once, so the values stay fixed for the whole run.
            float wave = PozogaWave.Value;
            float waveSeconds = PozogaWaveSeconds.Value;
            float full = PozogaFull.Value;
            float edge = PozogaEdge.Value;
            int hits = 0;
            int kills = 0;
            // Shared accumulator passed to ScanTrees, FellStep, Tick, CookMeat and RescanLogs,
            // then read for the summary (Spawners, SpawnerHits, Meat, Buffer).
            MagiaPozogaWorld.Cast cast = new MagiaPozogaWorld.Cast();
            float treeDamage = MagiaRuniczna.Core.MrSpec.Level("pozoga.drzewo", level, 300f);
            int toolTier = RuneOfThurisaz.ThurisazTrees.ToolTierFor(level);
            bool trees = PozogaTrees.Value;
            bool logs = PozogaLogs.Value;
            bool bushes = PozogaBushes.Value;
            bool stumps = PozogaStumps.Value;
            bool young = PozogaYoung.Value;
            bool nests = PozogaNests.Value;
            bool meat = PozogaMeat.Value;
            // Only the tree-type options turn on scanning and felling; nests and meat are handled
            // in the per-step world tick alone.
            bool world = trees | logs | bushes | stumps | young;
            int maxSmall = PozogaMaxSmall.Value;
            if (world)
            {
                try
                {
                    // A failed scan is logged and the cast goes on, so the creature waves still
                    // run.
                    MagiaPozogaWorld.ScanTrees(cast, center, full, toolTier, PozogaMaxTrees.Value, maxSmall,
                        trees, logs, stumps, bushes, young);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBindrune.PozogaRun#scan", e); }
            }

            for (int step = 1; step <= 12; step++)
            {
                // Yields one frame at a time until the step time arrives; FellStep runs each of
                // those frames with the elapsed time, so felling follows the wave more finely than
                // the half-second creature ticks.
                while (Time.time < start + step * 0.5f)
                {
                    if (world && p != null)
                    {
                        try
                        {
                            MagiaPozogaWorld.FellStep(cast, p, Time.time - start, center, full, wave, waveSeconds,
                                treeDamage, toolTier);
                        }
                        catch (Exception e) { MagiaLog.Site("MagiaBindrune.PozogaRun#fell", e); }
                    }
                    yield return null;
                }

                // Checked after each wait: losing the player, death or unequipping the book ends
                // the steps early, yet the final FellStep and the log below still run.
                if (p == null || p.IsDead() || !MagiaBookAccess.IsBookEquipped(p)) break;

                try
                {
                    float radius = MagiaPozoga.WaveRadius(step * 0.5f, wave, waveSeconds);
                    // Iterates a copy, so damaging or killing characters doesn't touch the
                    // collection being looped over.
                    foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                    {
                        if (!PozogaTarget(c, p, pid)) continue;
                        float dist = Vector3.Distance(center, c.transform.position);
                        if (dist > radius) continue;
                        // Damage comes from a per-creature rate and the distance, scaled between
                        // the full and edge settings; anything at or below 0.01 is skipped.
                        float dmg = MagiaPozoga.CreatureTick(PozogaRate(c, level), dist, full, wave, edge);
                        if (dmg <= 0.01f) continue;
                        // Creatures whose fire multiplier from KenazDamage.FireMul is zero or less
                        // take no hit.
                        if (RuneOfKenaz.KenazDamage.FireMul(
                                c.GetDamageModifiers(null).GetModifier(HitData.DamageType.Fire)) <= 0f) continue;
                        c.Damage(PozogaHit(c, dmg, p, center));
                        hits++;
                        // Only deaths visible right after Damage are counted; the log notes that
                        // the rest resolve with the creatures' owners.
                        if (c.IsDead()) kills++;
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaBindrune.PozogaRun#tick", e); }

                try
                {
                    MagiaPozogaWorld.Tick(cast, p, step, center, full, wave, waveSeconds, treeDamage, toolTier, nests);
                    // Meat is cooked once, at step 3 (1.5 s), and the count is stored for the
                    // summary.
                    if (meat && step == 3) cast.Meat = MagiaPozogaWorld.CookMeat(center, full);
                    // Logs are rescanned only while step·0.5 ≤ 4, that is, steps 1 to 8.
                    if (logs && step * 0.5f <= 4f) MagiaPozogaWorld.RescanLogs(cast, center, full, toolTier, maxSmall);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBindrune.PozogaRun#world", e); }
            }

            // One last FellStep with the total elapsed time lets felling finish after step 12 or
            // after an early break.
            if (world)
            {
                try
                {
                    MagiaPozogaWorld.FellStep(cast, p, Time.time - start, center, full, wave, waveSeconds,
                        treeDamage, toolTier);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBindrune.PozogaRun#fellEnd", e); }
            }

            // The collision-buffer warning is added only when cast.Buffer is above zero.
            MagiaRunicznaPlugin.Log?.LogInfo("[Magia] Pożoga: koniec, trafień w stwory " + hits +
                " (martwych od razu " + kills + "; reszta u właścicieli stworów), drzewa: " +
                MagiaPozogaWorld.TreeSummary(cast) + ", gniazd " + cast.Spawners.Count +
                " (ciosów " + cast.SpawnerHits + "), stosów mięsa upieczonych " + cast.Meat +
                (cast.Buffer > 0 ? ", UWAGA: bufor kolizji pełny w " + cast.Buffer + " skanach" : ""));
        }
    }

    /// <summary>
    /// Pure checks for the server answer and the refund, with no game state involved.
    /// </summary>
    internal static class MagiaBindSun818Rules
    {
        // 0 – zgoda, 1 – brak uprawnień, 2 – pomijanie, 3 – jeszcze nie gotowe.
        internal static int ServerVerdict(bool allowed, bool skipping, float now, float readyAt)
        {
            // The order sets priority: a missing permission wins over skipping, and skipping wins
            // over not ready.
            if (!allowed) return 1;
            if (skipping) return 2;
            if (now < readyAt) return 3;
            return 0;
        }

        internal static float Refund(float cost, float rate)
        {
            // Returns 0 unless cost and rate are both positive and their product is finite; e.g.
            // cost 100, rate 0.5 → 50.
            if (!(cost > 0f) || !(rate > 0f) || float.IsNaN(cost) || float.IsNaN(rate) ||
                float.IsInfinity(cost * rate)) return 0f;
            return cost * rate;
        }
    }

    /// <summary>
    /// Stricter acceptance for glyph ids from 24 up, plus the held-press rules used for charging.
    /// </summary>
    public static class MagiaBindSureRules
    {
        public const float MaxDistance = 3.1f;
        public const float MinMargin = 1.3f;
        public const float HoldSeconds = 0.7f;
        public const float ArmSeconds = 1f;

        /// <summary>
        /// When false, Resolve returns the first recognition unchanged, ChargeReleaseReady is
        /// always true and HoldText returns its input.
        /// </summary>
        public static bool On = true;
        public static float FallbackRatio548 = 1.3f;

        public struct Hold
        {
            public float PressAt;
            public bool PrevDown;
        }

        /// <summary>
        /// Both limits must hold; e.g. distance 3.0 with margin 1.5 is sure, while distance 3.2 is
        /// not, whatever the margin.
        /// </summary>
        public static bool Sure(float distance, float margin)
        {
            return distance <= MaxDistance && margin >= MinMargin;
        }

        /// <summary>
        /// Ids below 24 or a failed match pass through as they are. A higher id stands only if it
        /// is sure and BindGeometry confirms it; otherwise the stroke is recognised again with
        /// false. With Rules548 and bit 4 of ArbMask set, that fallback is rejected when it is at
        /// least FallbackRatio548 times farther than the first match: e.g. a first distance of 2
        /// rejects a fallback at 2.6 or more.
        /// </summary>
        public static MagiaGlyphRecognizer.Result Resolve(List<MagiaGlyphRecognizer.Pt> raw)
        {
            MagiaGlyphRecognizer.Result best = MagiaGlyphRecognizer.Recognize(raw);
            if (!On || !best.Ok || best.Id < 24) return best;
            if (Sure(best.Distance, best.Margin) && MagiaGlyphRecognizer.BindGeometry(raw, best.Id)) return best;
            MagiaGlyphRecognizer.Result plain = MagiaGlyphRecognizer.Recognize(raw, false);
            if (MagiaGlyphRecognizer.Rules548 && (MagiaGlyphRecognizer.ArbMask & 4) != 0 && plain.Ok &&
                plain.Distance >= best.Distance * FallbackRatio548)
                plain.Ok = false;
            return plain;
        }

        public static bool ChargeReleaseReady(float heldSeconds)
        {
            // NaN and infinite holds are refused; 0.69 s is too short and 0.7 s is enough.
            return !On || !float.IsNaN(heldSeconds) && !float.IsInfinity(heldSeconds) && heldSeconds >= HoldSeconds;
        }

        /// <summary>
        /// PrevDown starts true, so a button already held when tracking begins isn't a new press;
        /// it has to be released and pressed again.
        /// </summary>
        public static Hold Fresh()
        {
            Hold h;
            h.PressAt = -1f;
            h.PrevDown = true;
            return h;
        }

        /// <summary>
        /// Call once per frame. A press counts only on the rising edge and only once now ≥ armedAt.
        /// Releasing the button or can turning false resets it. Example: a press at 10.0 with
        /// armedAt 9.5 returns true on the first call with now ≥ 10.7. PressAt is then cleared, so
        /// a further trigger needs a fresh press.
        /// </summary>
        public static bool Step(ref Hold h, bool can, bool down, float now, float armedAt)
        {
            bool pressed = down && !h.PrevDown;
            h.PrevDown = down;
            if (!down || !can)
            {
                h.PressAt = -1f;
                return false;
            }
            if (h.PressAt < 0f)
            {
                if (pressed && now >= armedAt) h.PressAt = now;
                return false;
            }
            if (now - h.PressAt >= HoldSeconds)
            {
                h.PressAt = -1f;
                return true;
            }
            return false;
        }

        public static string HoldText(string text)
        {
            if (!On || string.IsNullOrEmpty(text)) return text;
            // Both capitalisations are replaced so that sentence-start and mid-sentence wording
            // both change.
            return text.Replace("lewy przycisk myszy", "przytrzymany lewy przycisk myszy")
                .Replace("Lewy przycisk myszy", "Przytrzymany lewy przycisk myszy");
        }
    }
}
