/*
 * Seals hostile characters with a status effect that slows them and can make them bleed, and
 * tracks the seals this client has placed. Register adds the effect template once, and three entry
 * points apply it: Apply for a charged cast, ApplyFromZone for zone ticks, and TryPour to raise
 * the bleed with spent eitr. When the local client owns the target's ZNetView, ForceApplyLocal
 * configures the effect directly. Otherwise the values travel in a tiny spirit HitData tagged with
 * the seal hash and sent through Character.Damage. Only Apply records targets in s_local, which
 * caps live seals per caster level and evicts the oldest.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfTiwaz
{
    /// <summary>Stosy na celu: lokalnie zsynchronizowane z ZDO statusu (wiele Tiwazów).</summary>
    internal static class TiwazSeal
    {
        /// <summary>
        /// Guard so that repeated Register calls add the status effect to Jotunn only once.
        /// </summary>
        private static bool s_reg;
        /// <summary>
        /// Cached icon sprite. If building it throws, it stays null and the next LoadSeIcon call
        /// tries again.
        /// </summary>
        private static Sprite s_seIcon;

        public static void Register()
        {
            if (s_reg)
            {
                return;
            }

            s_reg = true;
            SE_TiwazSeal se = ScriptableObject.CreateInstance<SE_TiwazSeal>();
            se.name = "SE_RuneOfTiwazSeal";
            se.m_name = "$se_runeoftiwaz";
            se.m_tooltip = "$se_runeoftiwaz_tooltip";
            // Default lifetime of the template; ForceApplyLocal raises m_ttl when a longer seal is
            // configured.
            se.m_ttl = 8f;
            se.m_hidden = false;
            se.m_icon = LoadSeIcon();
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Builds a centred sprite covering the whole rune glyph texture and caches it. Returns
        /// null if texture or sprite creation threw.
        /// </summary>
        private static Sprite LoadSeIcon()
        {
            if (s_seIcon != null)
            {
                return s_seIcon;
            }

            try
            {
                Texture2D tex = RuneVisual.GlyphTexture();
                s_seIcon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.LoadSeIcon#1", e); }

            return s_seIcon;
        }

        /// <summary>
        /// One shared pour tracker for every target; TryPour keys it per target with a long built
        /// from the target's ZDOID.
        /// </summary>
        private static readonly TxSealPour s_sealPour = new TxSealPour();

        /// <summary>
        /// Entry for a seal this client placed: the target's network id and the local Time.time
        /// when it was last applied, used to find the oldest seal.
        /// </summary>
        private struct SealRef
        {
            public ZDOID Id;
            public float AppliedAt;
        }

        /// <summary>
        /// Seals this client placed, trimmed by PruneLocal and capped by MaxSealsFor(level) in
        /// Apply.
        /// </summary>
        private static readonly List<SealRef> s_local = new List<SealRef>(8);

        /// <summary>
        /// Passes -1 as durationOverride, so the duration comes from level and charge.
        /// </summary>
        public static bool Apply(Player caster, Character target, int level, float charge, out float finalDuration, out int finalSlowPct, out bool bleedOn)
            => Apply(caster, target, level, charge, -1f, out finalDuration, out finalSlowPct, out bleedOn);

        /// <summary>Wariant bazowy: <paramref name="durationOverride"/> &gt;= 0 = zamiast ikon czasu.</summary>
        public static bool Apply(Player caster, Character target, int level, float charge, float durationOverride, out float finalDuration, out int finalSlowPct, out bool bleedOn)
        {
            finalDuration = 0;
            finalSlowPct = 0;
            bleedOn = false;
            // Null, missing or dead targets return false with all outputs left at zero/false.
            if (caster == null || target == null || target.IsDead())
            {
                return false;
            }

            if (!MagiaHostileFilter.IsValidEnemy(target, caster.GetPlayerID()))
            {
                return false; // brak trafienia — nie zużywaj runy
            }
            bool boss = false;
            try
            {
                boss = target.IsBoss();
            }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.Apply#1", e); }

            // Logged once per prefab name, because the log key includes target.name.
            MagiaLog.Once(RuneOfTiwazPlugin.Log, "tiwaz.audit." + (target.name ?? "?"),
                "Tiwaz audit target prefab=" + (target.name ?? "?") +
                " boss=" + boss + " alwaysHostile=" + MagiaHostileFilter.IsAlwaysHostilePrefab(target) +
                " tamed=" + target.IsTamed() + " player=" + target.IsPlayer(), LogLevel.Info);

            float slow = RuneOfTiwazPlugin.SlowFor(level, charge);
            // Belt bonus adds to the slow fraction; if it throws, the slow keeps its unmodified
            // value.
            try { slow += MagiaBeltTT.SealSlowAdd(caster); }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.PasSlow", e); }
            // A non-negative override replaces the computed duration; for example, 0 gives a
            // zero-length addition rather than falling back to DurationFor.
            float baseDur = durationOverride >= 0f
                ? durationOverride
                : RuneOfTiwazPlugin.DurationFor(level, charge);
            if (boss)
            {
                // Bosses get half the slow, for example 0.6 becomes 0.3, which is 30%.
                slow *= 0.5f;
            }

            // The small tolerance lets a charge that equals the threshold but is off by float
            // rounding still count as full.
            bool thrBleed = charge >= RuneOfTiwazPlugin.BleedChargeThreshold.Value - 0.0001f;
            float bleedTotal = 0f;
            if (thrBleed)
            {
                // ShotBleedMul is told whether an override was given, so override calls can scale
                // the bleed differently from plain charged casts.
                bleedTotal = RuneOfTiwazPlugin.BleedTotalFor(level, target, boss) *
                             RuneOfTiwazPlugin.ShotBleedMul(durationOverride >= 0f, charge);
            }
            try { bleedTotal *= MagiaBeltTT.SealBleedMul(caster); }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.PasBleed", e); }

            // Converts the fraction to whole percent, held between 1 and 90: 0.35 gives 35, 0.004
            // gives 1, and 1.2 gives 90.
            int slow_i = Mathf.Clamp(Mathf.RoundToInt(slow * 100f), 1, 90);
            float cur = 0f;
            int curSlow = 0;
            try
            {
                // Reads what remains of an existing seal. The live effect is preferred, and the
                // shared seal data is the fallback when the effect is not on this client.
                SE_TiwazSeal cse = target.GetSEMan()?.GetStatusEffect(SE_TiwazSeal.Hash) as SE_TiwazSeal;
                if (cse != null)
                {
                    cur = Mathf.Max(0f, cse.GetRemaningTime());
                    curSlow = cse.SlowPctLive;
                }
                else
                {
                    float ttl;
                    bool bl;
                    if (SE_TiwazSeal.TryReadSeal(target, out ttl, out bl))
                    {
                        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                        // The stored ttl is compared as an absolute time against network time, or
                        // Time.time without ZNet, and negative results clamp to 0.
                        cur = Mathf.Max(0f, ttl - (float)now);
                    }
                }
            }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.Apply#2", e); }
            float tiwMaxStack = RuneOfTiwazPlugin.MaxStackDuration.Value;
            // Durations stack but are capped. With 3 s left, 6 s added and a cap of 8, the result
            // is 8.
            float finalDur = Mathf.Min(tiwMaxStack, cur + baseDur);
            // Reapplying never lowers a stronger slow already on the target.
            int slow_pct = Mathf.Max(slow_i, curSlow);
            int maxSeals = RuneOfTiwazPlugin.MaxSealsFor(level);

            PruneLocal();
            ZDOID id = ZDOID.None;
            try { id = target.GetZDOID(); }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.Apply#3", e); }
            bool targetHas = false;
            for (int i = 0; i < s_local.Count; i++)
            {
                if (s_local[i].Id == id)
                {
                    targetHas = true;
                    break;
                }
            }

            // The cap is enforced only when this target is not tracked yet, so refreshing an
            // existing seal never evicts another.
            if (!targetHas)
            {
                // Evicts seals until there is room. The empty-list break ends the loop even when
                // maxSeals is 0 or negative.
                while (s_local.Count >= maxSeals)
                {
                    ExpireOldest();
                    PruneLocal();
                    if (s_local.Count == 0)
                    {
                        break;
                    }

                    // If pruning left the list still at the cap, the first entry is dropped
                    // without removing its effect, so each pass shrinks the list.
                    if (s_local.Count >= maxSeals && s_local.Count > 0)
                    {
                        s_local.RemoveAt(0);
                    }
                }
            }

            bool gamePath = false;
            try
            {
                ZNetView zv = target.GetComponent<ZNetView>();
                bool own = zv != null && zv.IsValid() && zv.IsOwner();

                // The owner configures the effect directly. A false result means no effect could
                // be added, and the hit path below is used instead.
                if (own)
                {
                    gamePath = ForceApplyLocal(caster, target, slow_pct, finalDur, bleedTotal,
                        thrBleed && bleedTotal > 0.01f);
                }

                if (!gamePath)
                {
                    // Packs the seal into a hit: the slow percent goes in m_itemLevel, the
                    // duration in m_skillLevel and the rounded bleed in m_variant (clamped to
                    // 0–32767). It carries no push, stagger, dodge or block.
                    HitData hit = new HitData();
                    hit.m_damage.m_spirit = 0.01f;
                    hit.m_statusEffectHash = SE_TiwazSeal.Hash;
                    hit.m_itemLevel = (short)slow_pct;
                    hit.m_skillLevel = finalDur;
                    hit.m_variant = (short)Mathf.Clamp(Mathf.RoundToInt(bleedTotal), 0, short.MaxValue);
                    hit.m_point = target.GetCenterPoint();
                    hit.m_dir = Vector3.zero;
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    hit.m_dodgeable = false;
                    hit.m_blockable = false;
                    hit.m_hitType = HitData.HitType.Undefined;
                    hit.SetAttacker(caster);
                    target.Damage(hit);
                    // Ownership is checked again after Damage; if this client owns the view, the
                    // effect is also configured directly with the same values.
                    if (own || (zv != null && zv.IsValid() && zv.IsOwner()))
                    {
                        ForceApplyLocal(caster, target, slow_pct, finalDur, bleedTotal,
                            thrBleed && bleedTotal > 0.01f);
                    }
                    gamePath = true;
                }
            }
            catch (System.Exception e)
            {
                // Any failure on either path makes Apply return false, and the s_local entry and
                // stats are skipped.
                MagiaLog.Once(RuneOfTiwazPlugin.Log, "tiwaz.apply", "Tiwaz Apply: " + e.Message, LogLevel.Warning);
                return false;
            }

            // Zwróć rzeczywisty stan SE
            try
            {
                // The outputs report the effect as it now stands, not only the planned numbers.
                // Without a live effect, the planned values are returned instead.
                SE_TiwazSeal finalSe = target.GetSEMan()?.GetStatusEffect(SE_TiwazSeal.Hash) as SE_TiwazSeal;
                float outTtl = finalSe != null ? finalSe.m_ttl : -1f;
                float remNow = finalSe != null ? finalSe.GetRemaningTime() : -1f;
                float dps = finalSe != null ? finalSe.BleedDpsLive : 0f;
                RuneOfTiwazPlugin.Log.LogInfo(string.Format(
                    "Tiwaz apply L{0} ch={1:0.00} add={2:0.#} remWas={3:0.#} → ttl={4:0.#} rem={5:0.#} slow={6}% bleedDps={7:0.#} full={8} boss={9}",
                    level, charge, baseDur, cur, outTtl, remNow, slow_pct, dps, thrBleed, boss));
                if (finalSe != null)
                {
                    // A remaining time of 0.05 s or less counts as not yet running, so the planned
                    // finalDur is reported instead.
                    finalDuration = remNow > 0.05f ? remNow : finalDur;
                    finalSlowPct = finalSe.SlowPctLive;
                    // Bleed counts as on only when both its rate and its remaining time are above
                    // small thresholds.
                    bleedOn = finalSe.BleedDpsLive > 0.01f && finalSe.BleedLeftLive > 0.05f;
                }
                else
                {
                    finalDuration = finalDur;
                    finalSlowPct = slow_pct;
                    bleedOn = bleedTotal > 0.01f;
                }
            }
            catch
            {
                finalDuration = finalDur;
                finalSlowPct = slow_pct;
                bleedOn = bleedTotal > 0.01f;
            }

            // Replaces any older entry for this target, so the refreshed seal counts as the newest
            // for eviction. The entry is skipped when GetZDOID failed.
            if (id != ZDOID.None)
            {
                for (int i = s_local.Count - 1; i >= 0; i--)
                {
                    if (s_local[i].Id == id)
                    {
                        s_local.RemoveAt(i);
                    }
                }

                s_local.Add(new SealRef { Id = id, AppliedAt = Time.time });
            }

            MagiaRuneStats.AddSpec(MagiaRuneId.Tiwaz, 1f);
            try { TiwazSealVfx.NotifySealed(target); }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.Apply#4", e); }
            return true;
        }

        /// <summary>
        /// Adds bleed to a sealed target in proportion to eitr spent, capped by PourBleedCap. It
        /// returns false when there is no readable seal, the eitr is not positive, or an error
        /// occurs.
        /// </summary>
        public static bool TryPour(Player caster, Character target, float eitrSpent, out float newBleedDps)
        {
            newBleedDps = 0f;
            if (caster == null || target == null || target.IsDead() || eitrSpent <= 0f)
            {
                return false;
            }

            float ttl;
            bool bl;
            int lvl;
            if (!SE_TiwazSeal.TryReadSeal(target, out ttl, out bl, out lvl))
            {
                return false;
            }

            // The 0.18 and 12 defaults apply only when the config entries are null.
            float perEitr = RuneOfTiwazPlugin.PourBleedPerEitr != null ? RuneOfTiwazPlugin.PourBleedPerEitr.Value : 0.18f;
            float cap = RuneOfTiwazPlugin.PourBleedCap != null ? RuneOfTiwazPlugin.PourBleedCap.Value : 12f;
            // For example, 20 eitr at 0.18 adds 3.6 bleed; with 10 current and a cap of 12, mirror
            // becomes 12.
            float add = eitrSpent * perEitr;

            try
            {
                ZNetView zv = target.GetComponent<ZNetView>();
                // The owner boosts the live effect directly and reports its new rate; without a
                // live effect it returns false.
                if (zv != null && zv.IsValid() && zv.IsOwner())
                {
                    SE_TiwazSeal lse = target.GetSEMan()?.GetStatusEffect(SE_TiwazSeal.Hash) as SE_TiwazSeal;
                    if (lse == null) return false;
                    lse.BoostBleedFromPour(add, cap);
                    newBleedDps = lse.BleedDpsLive;
                    try { TiwazSealVfx.NotifySealed(target); }
                    catch (System.Exception e) { MagiaLog.Site("TiwazSeal.TryPour#1", e); }
                    return true;
                }

                float sharedNow = SE_TiwazSeal.ReadBleedDps(target);
                float mirror = Mathf.Min(cap, sharedNow + add);
                if (MagiaTx.PerthoOn)
                {
                    ZDOID zid = target.GetZDOID();
                    // Combines the user id and object id into one long key, so each target has its
                    // own pour state in s_sealPour.
                    long tid = (long)zid.UserID * 1000003L + zid.ID;
                    int mirror2;
                    bool stepped = s_sealPour.Step(tid, sharedNow, add, cap, Time.unscaledTime, out mirror2);
                    newBleedDps = s_sealPour.Value(cap);
                    // When the tracker does not step, no hit is sent, but the call still reports
                    // success with the tracker's current value.
                    if (!stepped)
                    {
                        try { TiwazSealVfx.NotifySealed(target); }
                        catch (System.Exception e) { MagiaLog.Site("TiwazSeal.TryPour#3", e); }
                        return true;
                    }

                    mirror = mirror2;
                }
                float rem = 0f;
                int tl;
                bool tb;
                if (SE_TiwazSeal.TryReadSeal(target, out ttl, out tb, out tl))
                {
                    double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                    // Remaining time is at least 1 s when a seal is readable, and 0 otherwise.
                    rem = Mathf.Max(1f, ttl - (float)now);
                }

                HitData hit = new HitData();
                hit.m_damage.m_spirit = 0.01f;
                hit.m_statusEffectHash = SE_TiwazSeal.Hash;
                // This hit carries the seal level read from the shared data (at least 1) in
                // m_itemLevel, not a slow percent.
                hit.m_itemLevel = (short)Mathf.Max(1, tl);
                // Falls back to BleedDuration when no remaining time could be read.
                hit.m_skillLevel = rem > 0.05f ? rem : RuneOfTiwazPlugin.BleedDuration.Value;
                hit.m_variant = (short)Mathf.Clamp(Mathf.RoundToInt(mirror), 0, short.MaxValue);
                hit.m_point = target.GetCenterPoint();
                hit.m_dir = Vector3.zero;
                hit.m_pushForce = 0f;
                hit.m_dodgeable = false;
                hit.m_blockable = false;
                hit.SetAttacker(caster);
                target.Damage(hit);
                // With PerthoOn, newBleedDps was already set from the tracker, so it is not
                // overwritten here.
                if (!MagiaTx.PerthoOn) { newBleedDps = mirror; }
                try { TiwazSealVfx.NotifySealed(target); }
                catch (System.Exception e) { MagiaLog.Site("TiwazSeal.TryPour#2", e); }
                return true;
            }
            catch (System.Exception e)
            {
                MagiaLog.Once(RuneOfTiwazPlugin.Log, "tiwaz.pour", "Pour: " + e.Message, LogLevel.Warning);
                return false;
            }
        }

        public static bool ApplyFromZone(Player caster, Character target, int level)
            => ApplyFromZone(caster, target, level, 1f);

        /// <summary>
        /// Zone seals use the level's maximum slow and duration with no charge. The duration is
        /// scaled by scale, and bleed applies whenever BleedTotalFor is above 0.01.
        /// </summary>
        public static bool ApplyFromZone(Player caster, Character target, int level, float scale)
        {
            if (caster == null || target == null || target.IsDead())
            {
                return false;
            }

            if (!MagiaHostileFilter.IsValidEnemy(target, caster.GetPlayerID()))
            {
                return false;
            }
            bool boss = false;
            try { boss = target.IsBoss(); }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.ApplyFromZone#1", e); }

            float slow = RuneOfTiwazPlugin.SlowMaxFor(level);
            float baseDur = RuneOfTiwazPlugin.DurationMaxFor(level);
            if (boss)
            {
                slow *= 0.5f;
            }

            // Scale is clamped to 0–1, so 1.5 keeps the full duration and -0.2 gives zero.
            baseDur *= Mathf.Clamp01(scale);
            try
            {
                if (MagiaSynergy.TiwazKenazLonger(target.transform.position))
                {
                    // Kenaz synergy lengthens the duration; 1.25 is used only when the config
                    // entry is null.
                    baseDur *= MagiaSynergy.TiwazKenazDurationMul != null ? MagiaSynergy.TiwazKenazDurationMul.Value : 1.25f;
                }
            }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.ApplyFromZone#2", e); }

            float bleedTotal = RuneOfTiwazPlugin.BleedTotalFor(level, target, boss);
            float remNowZ = 0f;
            int curZSlow = 0;
            try
            {
                SE_TiwazSeal cseZ = target.GetSEMan()?.GetStatusEffect(SE_TiwazSeal.Hash) as SE_TiwazSeal;
                if (cseZ != null)
                {
                    remNowZ = Mathf.Max(0f, cseZ.GetRemaningTime());
                    curZSlow = cseZ.SlowPctLive;
                }
                else
                {
                    float ttlZ;
                    bool blZ;
                    if (SE_TiwazSeal.TryReadSeal(target, out ttlZ, out blZ))
                    {
                        double nowZ = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
                        remNowZ = Mathf.Max(0f, ttlZ - (float)nowZ);
                    }
                }
            }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.ApplyFromZone#3", e); }
            float tiwMaxStack = RuneOfTiwazPlugin.MaxStackDuration.Value;
            // Zone ticks do not stack time. They keep the longer of the remaining and new
            // durations, so 3 s left with 6 s new gives 6, capped by MaxStackDuration.
            float finalDur = Mathf.Min(tiwMaxStack, Mathf.Max(remNowZ, baseDur));
            // Leftovers of 0.05 s or less are ignored, and the capped new duration is used alone.
            if (remNowZ <= 0.05f)
            {
                finalDur = Mathf.Min(tiwMaxStack, baseDur);
            }
            int slow_pct = Mathf.Max(Mathf.Clamp(Mathf.RoundToInt(slow * 100f), 1, 90), curZSlow);
            bool thrBleed = bleedTotal > 0.01f;
            bool gamePathZ = false;
            try
            {
                ZNetView zvOut = target.GetComponent<ZNetView>();
                bool ownZ = zvOut != null && zvOut.IsValid() && zvOut.IsOwner();
                if (ownZ)
                {
                    gamePathZ = ForceApplyLocal(caster, target, slow_pct, finalDur, bleedTotal, thrBleed);
                }

                if (!gamePathZ)
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_spirit = 0.01f;
                    hit.m_statusEffectHash = SE_TiwazSeal.Hash;
                    hit.m_itemLevel = (short)slow_pct;
                    hit.m_skillLevel = finalDur;
                    hit.m_variant = (short)Mathf.Clamp(Mathf.RoundToInt(bleedTotal), 0, short.MaxValue);
                    hit.m_point = target.GetCenterPoint();
                    hit.m_dir = Vector3.zero;
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    hit.m_dodgeable = false;
                    hit.m_blockable = false;
                    hit.m_hitType = HitData.HitType.Undefined;
                    hit.SetAttacker(caster);
                    target.Damage(hit);
                    if (ownZ || (zvOut != null && zvOut.IsValid() && zvOut.IsOwner()))
                    {
                        ForceApplyLocal(caster, target, slow_pct, finalDur, bleedTotal, thrBleed);
                    }
                    gamePathZ = true;
                }
            }
            catch (System.Exception e)
            {
                MagiaLog.Once(RuneOfTiwazPlugin.Log, "tiwaz.zoneapply", "ZoneApply: " + e.Message, LogLevel.Warning);
                return false;
            }

            // Zone seals are not recorded in s_local, so they do not count toward the per-level
            // seal cap.
            MagiaRuneStats.AddSpec(MagiaRuneId.Tiwaz, 1f);
            try { TiwazSealVfx.NotifySealed(target); }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.ApplyFromZone#4", e); }
            return true;
        }

        /// <summary>
        /// Convenience overload for callers that only need the success flag.
        /// </summary>
        public static bool Apply(Player caster, Character target, int level, float charge)
        {
            float finalDur;
            int finalSlow;
            bool bleed;
            return Apply(caster, target, level, charge, out finalDur, out finalSlow, out bleed);
        }

        /// <summary>
        /// Adds the seal on the target's SEMan if missing, then sets slow, duration and bleed on
        /// it. It returns false on a missing SEMan, a failed add, or an exception.
        /// </summary>
        private static bool ForceApplyLocal(Player caster, Character target, int slowPct, float durationSec, float bleedDps, bool refreshBleed)
        {
            try
            {
                SEMan man = target.GetSEMan();
                if (man == null)
                {
                    return false;
                }

                SE_TiwazSeal se = man.GetStatusEffect(SE_TiwazSeal.Hash) as SE_TiwazSeal;
                if (se == null)
                {
                    se = man.AddStatusEffect(SE_TiwazSeal.Hash, true, slowPct, durationSec, (short)Mathf.Clamp(Mathf.RoundToInt(bleedDps), 0, short.MaxValue)) as SE_TiwazSeal;
                    if (se == null)
                    {
                        return false;
                    }
                }

                // AddStatusEffect(stack,level,skillLevel=durationSec) only; Bleed comes from Configure().
                se.ResetTime();
                // Runs after ResetTime, so the timer restarts from zero before the new values are
                // set.
                se.Configure(slowPct, durationSec, bleedDps, refreshBleed);
                se.SetAttacker(caster);
                // Only raises the lifetime and never shortens it, for example from the template's
                // 8 s.
                if (se.m_ttl < durationSec)
                {
                    se.m_ttl = durationSec;
                }

                // Runs last, so the written markers reflect the configured slow, duration and
                // bleed.
                se.ForceWriteMarkersNow();
                return true;
            }
            catch (System.Exception e)
            {
                RuneOfTiwazPlugin.Log.LogWarning("Tiwaz ForceApplyLocal: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the entry with the smallest AppliedAt and, if its character can still be found,
        /// strips the seal from it. A missing character only drops the entry.
        /// </summary>
        private static void ExpireOldest()
        {
            if (s_local.Count == 0)
            {
                return;
            }

            SealRef old = s_local[0];
            int oldIdx = 0;
            for (int i = 1; i < s_local.Count; i++)
            {
                if (s_local[i].AppliedAt < old.AppliedAt)
                {
                    old = s_local[i];
                    oldIdx = i;
                }
            }

            s_local.RemoveAt(oldIdx);
            Character c = FindByZdo(old.Id);
            if (c == null)
            {
                return;
            }

            try
            {
                SEMan man = c.GetSEMan();
                StatusEffect se = man?.GetStatusEffect(SE_TiwazSeal.Hash);
                if (se != null)
                {
                    man.RemoveStatusEffect(se, true);
                }
            }
            catch (System.Exception e) { MagiaLog.Site("TiwazSeal.ExpireOldest#1", e); }
        }

        /// <summary>
        /// Drops entries whose character cannot be found, is dead, or no longer has a readable
        /// seal. It walks backwards so removals do not skip items.
        /// </summary>
        private static void PruneLocal()
        {
            for (int i = s_local.Count - 1; i >= 0; i--)
            {
                Character c = FindByZdo(s_local[i].Id);
                float ttl;
                bool bl;
                if (c == null || c.IsDead() || !SE_TiwazSeal.TryReadSeal(c, out ttl, out bl))
                {
                    s_local.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Looks up a character by network id through MagiaCasterKit; a null result means it was
        /// not found.
        /// </summary>
        private static Character FindByZdo(ZDOID id)
        {
            return MagiaCasterKit.CharacterBy(id);
        }
    }
}
