/*
 * Keeps a static saturation timer of 0–300 seconds and uses it in a Harmony prefix on
 * Character.RPC_Damage to cancel or weaken some qualifying hits on the local player. Apply
 * installs the prefix, and Load reads the stored value from the player's custom data. Tick, fed
 * the frame delta, grows the timer while ReanimReady holds and the player is alive, and clears it
 * otherwise. It also announces step increases and saves on each step change and every 5 s. The
 * prefix turns SatSec into a step through PerthoLuckRules and rolls an outcome.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfPertho
{
    /// <summary>Nasycenie Pertho (max 5 min, per postać): przy trafieniu dozwolonego wroga unik albo słabszy cios.</summary>
    internal static class PerthoLuck
    {
        /// <summary>
        /// Seconds of saturation, clamped to 0..300 by Load and Tick.
        /// </summary>
        internal static float SatSec;
        internal static bool Active { get { return PerthoState.ReanimReady && Player.m_localPlayer != null; } }
        internal static int Step { get { return PerthoLuckRules.Step(PerthoLuckRules.Sat01(SatSec)); } }
        /// <summary>
        /// These tallies are incremented only by DamagePre, and nothing here resets them.
        /// </summary>
        internal static int Dodges, Softens, Rolls;
        private static readonly System.Random s_rnd = new System.Random();
        /// <summary>
        /// Load sets this to 0, so the first Tick after loading records the restored step without a
        /// message.
        /// </summary>
        private static int s_lastStep;
        /// <summary>
        /// Starts at 0, so the first Tick that reaches the periodic check saves at once.
        /// </summary>
        private static float s_saveAt;

        internal static void Apply(Harmony h)
        {
            try
            {
                var tgt = AccessTools.Method(typeof(Character), "RPC_Damage");
                // High priority makes this prefix run ahead of default-priority prefixes, so they
                // see the edited HitData.
                if (tgt != null) h.Patch(tgt, prefix: new HarmonyMethod(typeof(PerthoLuck), "DamagePre") { priority = Priority.High });
                else MagiaLog.Once("pertho-los", "Pertho: brak Character.RPC_Damage – bez uniku", BepInEx.Logging.LogLevel.Warning);
            }
            catch (Exception ex) { MagiaLog.Site("PerthoLuck.Apply", ex); }
        }

        internal static void Load(Player p)
        {
            // The reset comes first, so a missing, unparseable or NaN entry leaves 0 instead of
            // the previous character's value.
            SatSec = 0f; s_lastStep = 0;
            try
            {
                string raw;
                float v;
                // Invariant culture matches the format Save writes, e.g. 90.5 round-trips as
                // "90.5" and 300 as "300".
                if (p != null && p.m_customData != null && p.m_customData.TryGetValue("PerthoNasycenie", out raw)
                    && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v))
                    SatSec = Mathf.Clamp(v, 0f, 300f);
            }
            catch (Exception ex) { MagiaLog.Site("PerthoLuck.Load", ex); }
        }

        private static void Save(Player p)
        {
            try { if (p != null && p.m_customData != null) p.m_customData["PerthoNasycenie"] = SatSec.ToString("0.#", CultureInfo.InvariantCulture); }
            catch (Exception ex) { MagiaLog.Site("PerthoLuck.Save", ex); }
        }

        internal static void Tick(Player p, float dt)
        {
            if (p == null) return;
            bool dead = false;
            // If IsDead throws, the player is treated as alive.
            try { dead = p.IsDead(); } catch (Exception ex) { MagiaLog.Site("PerthoLuck.Tick", ex); }
            if (!PerthoState.ReanimReady)      // Pertho nieaktywny ⇒ nasycenie do zera
            {
                // The save happens only on the drop from a positive value, so repeated Ticks while
                // inactive write nothing.
                if (SatSec > 0f) { SatSec = 0f; s_lastStep = 0; Save(p); }
                return;
            }
            // A dead player gains nothing, and growth stops at 300.
            if (!dead && dt > 0f && SatSec < 300f) SatSec = Mathf.Min(300f, SatSec + dt);
            int stp = Step;
            if (stp != s_lastStep)
            {
                // The message shows only for a rise from a nonzero step, so the first step after a
                // load or reset, and any drop, stay silent.
                if (s_lastStep > 0 && stp > s_lastStep)
                {
                    p.Message(MessageHud.MessageType.TopLeft, string.Format(MagiaLang.Tr("Pertho: nasycenie – stopień {0} (unik {1}%)"), stp, PerthoLuckRules.Pct(PerthoLuckRules.DodgeOf(stp))), 0, null);
                    if (MagiaRunicznaPlugin.Log != null)
                        MagiaRunicznaPlugin.Log.LogInfo("[Pertho] 0.40.583: nasycenie – stopień " + stp + " (unik " + PerthoLuckRules.Pct(PerthoLuckRules.DodgeOf(stp)) + "%, słabszy cios " + PerthoLuckRules.Pct(PerthoLuckRules.SoftOf(stp)) + "%)");
                }
                s_lastStep = stp;
                Save(p);
            }
            // This periodic save runs on scaled game time.
            if (Time.time >= s_saveAt) { s_saveAt = Time.time + 5f; Save(p); }
        }

        private static void DamagePre(Character __instance, HitData hit)
        {
            try
            {
                var p = __instance as Player;
                if (p == null || hit == null || p != Player.m_localPlayer || !Active) return;
                // Hits are skipped while the player is dead, teleporting or in a cutscene, and
                // also when a dodgeable hit already meets dodge invincibility.
                if (p.IsDead() || p.GetHealth() <= 0f || p.IsTeleporting() || p.InCutscene() || (hit.m_dodgeable && p.IsDodgeInvincible())) return;
                var att = hit.GetAttacker();
                // pvp is set when a player attacks a victim whose PvP is off and the hit does not
                // ignore PvP. The flag only feeds Qualifies.
                bool pvp = att != null && att.IsPlayer() && !p.IsPVPEnabled() && !hit.m_ignorePVP;
                // A hit that names an attacker who cannot be resolved is left untouched.
                if (hit.HaveAttacker() && att == null) return;
                bool projectile = hit.m_hitType == HitData.HitType.EnemyHit || hit.m_hitType == HitData.HitType.PlayerHit;
                bool melee = hit.m_hitType == HitData.HitType.Undefined && att != null;
                if (!PerthoLuckRules.Qualifies(projectile, melee, hit.GetTotalDamage(), pvp)) return;
                int stp = Step;
                Rolls++;
                // The roll uses two independent uniform draws. Outcome 1 cancels the hit, 2
                // weakens it, and any other value leaves it unchanged.
                int outcome = PerthoLuckRules.Roll(stp, s_rnd.NextDouble(), s_rnd.NextDouble());
                if (outcome == 1)        // unik
                {
                    hit.m_damage = new HitData.DamageTypes();   // zero obrażeń fizycznych i elementalnych
                    hit.m_statusEffectHash = 0;                 // żadnych efektów statusu
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    Dodges++;
                    Show(p, hit);
                }
                else if (outcome == 2)   // słabszy cios
                {
                    // The remaining damage is scaled by the step's multiplier from
                    // PerthoLuckRules.
                    hit.ApplyModifier(PerthoLuckRules.SoftMul(stp));
                    Softens++;
                }
            }
            catch (Exception ex) { MagiaLog.Site("PerthoLuck.DamagePre", ex); }
        }

        private static void Show(Player p, HitData hit)
        {
            try
            {
                if (DamageText.instance != null)
                    DamageText.instance.ShowText(DamageText.TextType.Blocked, p.GetTopPoint(), MagiaLang.Tr("Unik!"), true);
                MagiaGameFx.Show(new string[] { "sfx_wishbone_ping", "fx_DvergerMage_Support_hit" }, p.GetCenterPoint(), 1f, 0.5f);
            }
            catch (Exception ex) { MagiaLog.Site("PerthoLuck.Show", ex); }
        }
    }
}
