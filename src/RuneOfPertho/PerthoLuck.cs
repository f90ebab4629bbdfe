/*
 * Builds up a luck saturation, counted in seconds, for the local player and uses it to void or
 * weaken incoming hits. The value is stored as an invariant-culture string in the player's custom
 * data. Tick adds frame time up to 300 s while PerthoState.ReanimReady holds, stops growing while
 * the player is dead, and clears it when reanimation is not ready. Apply installs DamagePre on
 * Character.RPC_Damage; DamagePre reads the current Step, which PerthoLuckRules derives from the
 * saturation, and rolls to void or scale a qualifying hit.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfPertho
{
    // Pertho (szczęście) – nasycenie w czasie, rośnie tylko przy gotowej reanimacji
    // (maks. 300 s). Stopień nasycenia daje szansę na unik albo słabszy cios.
    internal static class PerthoLuck
    {
        // Stan runiczny: nasycenie (s).
        internal static float SatSec;
        /// <summary>
        /// A single shared generator supplies both random draws for every roll.
        /// </summary>
        private static readonly System.Random s_rnd = new System.Random();
        /// <summary>
        /// Holds the last recorded step; 0 means none, so the first step reached after Load or a
        /// reset is saved but not announced.
        /// </summary>
        private static int s_lastStep;
        /// <summary>
        /// Starts at 0, so the first Tick always saves.
        /// </summary>
        private static float s_saveAt;

        /// <summary>
        /// These counters only increase, in DamagePre; nothing shown resets them.
        /// </summary>
        internal static int Dodges;
        internal static int Softens;
        internal static int Rolls;

        internal static bool Active => PerthoState.ReanimReady && Player.m_localPlayer != null;
        internal static int Step => PerthoLuckRules.Step(PerthoLuckRules.Sat01(SatSec));

        internal static void Apply(Harmony h)
        {
            try
            {
                // Prefix na Character.RPC_Damage z priority 600.
                var m = AccessTools.Method(typeof(Character), "RPC_Damage");
                // When the method is missing, a warning is logged once under its key and no patch
                // is installed; the prefix runs with priority 600.
                if (m != null)
                    h.Patch(m, prefix: new HarmonyMethod(typeof(PerthoLuck), nameof(DamagePre)) { priority = 600 });
                else
                    MagiaLog.Once("pertho-los", "Pertho: brak Character.RPC_Damage – bez uniku", LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("PerthoLuck.Apply", e); }
        }

        // Odczyt nasycenia z m_customData gracza.
        internal static void Load(Player p)
        {
            // Resetting first means missing, malformed or NaN data leaves 0. The clamp bounds
            // stored values, so "412.5" loads as 300.
            SatSec = 0f; s_lastStep = 0;
            try
            {
                if (p != null && p.m_customData != null &&
                    p.m_customData.TryGetValue("PerthoNasycenie", out var s) &&
                    float.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) && !float.IsNaN(v))
                    SatSec = Mathf.Clamp(v, 0f, 300f);
            }
            catch (Exception e) { MagiaLog.Site("PerthoLuck.Load", e); }
        }
        /// <summary>
        /// Keeps at most one decimal, so 123.46 is stored as "123.5".
        /// </summary>
        private static void Save(Player p)
        { try { if (p != null && p.m_customData != null) p.m_customData["PerthoNasycenie"] = SatSec.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture); } catch (Exception e) { MagiaLog.Site("PerthoLuck.Save", e); } }

        // Nasycenie rośnie o dt do 300 s, śmierć je zamraża, bez gotowej reanimacji
        // jest zerowane. Wzrost stopnia – wiadomość i wpis.
        internal static void Tick(Player p, float dt)
        {
            if (p == null) return;
            var dead = false;
            try { dead = p.IsDead(); } catch (Exception e) { MagiaLog.Site("PerthoLuck.Tick", e); }
            if (!PerthoState.ReanimReady)
            {
                // Saves only when there was something to clear, so idle ticks without readiness do
                // not rewrite the data.
                if (SatSec > 0f) { SatSec = 0f; s_lastStep = 0; Save(p); }
                return;
            }
            // A dead player keeps the saturation but gains nothing, and a dt of zero or less is
            // ignored.
            if (!dead && dt > 0f && SatSec < 300f)
                SatSec = Mathf.Min(300f, SatSec + dt);
            var step = Step;
            if (step != s_lastStep)
            {
                // The message appears only when the step rises from a nonzero step; drops and the
                // first step are recorded silently.
                if (s_lastStep > 0 && step > s_lastStep)
                {
                    p.Message(MessageHud.MessageType.TopLeft,
                        string.Format(MagiaLang.Tr("Pertho: nasycenie – stopień {0} (unik {1}%)"),
                            step, PerthoLuckRules.Pct(PerthoLuckRules.DodgeOf(step))), 0, null);
                    MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo(
                        $"[Pertho] 0.40.583: nasycenie – stopień {step} (unik {PerthoLuckRules.Pct(PerthoLuckRules.DodgeOf(step))}%, słabszy cios {PerthoLuckRules.Pct(PerthoLuckRules.SoftOf(step))}%)");
                }
                s_lastStep = step;
                Save(p);
            }
            // A save every 5 s, whether or not anything changed.
            if (Time.time >= s_saveAt) { s_saveAt = Time.time + 5f; Save(p); }
        }

        // Prefix RPC_Damage lokalnego gracza: kwalifikujący się cios zostaje
        // uniknięty albo osłabiony.
        private static void DamagePre(Character __instance, HitData hit)
        {
            try
            {
                if (!(__instance is Player p) || hit == null || p != Player.m_localPlayer || !Active) return;
                if (p.IsDead() || p.GetHealth() <= 0f || p.IsTeleporting() || p.InCutscene()) return;
                // Hits already avoided by dodge invincibility are left to the game.
                if (hit.m_dodgeable && p.IsDodgeInvincible()) return;
                var attacker = hit.GetAttacker();
                // Marks a hit from another player while the local player has PvP off and the hit
                // does not ignore PvP.
                var pvp = attacker != null && attacker.IsPlayer() && !p.IsPVPEnabled() && !hit.m_ignorePVP;
                if (hit.HaveAttacker() && attacker == null) return; // atakujący nieznaleziony – nie ruszamy
                var dodgeable = hit.m_hitType == HitData.HitType.EnemyHit || hit.m_hitType == HitData.HitType.PlayerHit;
                // An Undefined hit with a known attacker is passed to Qualifies as its own case.
                var crushingTail = hit.m_hitType == HitData.HitType.Undefined && attacker != null;
                if (!PerthoLuckRules.Qualifies(dodgeable, crushingTail, hit.GetTotalDamage(), pvp)) return;
                var step = Step;
                ++Rolls;
                // Roll takes two independent uniform draws. A result of 1 voids the hit, 2 softens
                // it, and any other value leaves it unchanged.
                var dnd = PerthoLuckRules.Roll(step, s_rnd.NextDouble(), s_rnd.NextDouble());
                if (dnd == 1)
                {
                    // Clears damage, status effect, push and stagger together, so nothing from the
                    // hit lands.
                    hit.m_damage = default;
                    hit.m_statusEffectHash = 0;
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    ++Dodges;
                    Show(p, hit);
                }
                else if (dnd == 2)
                {
                    // Scales the hit by the step's multiplier instead of removing it.
                    hit.ApplyModifier(PerthoLuckRules.SoftMul(step));
                    ++Softens;
                }
            }
            catch (Exception e) { MagiaLog.Site("PerthoLuck.DamagePre", e); }
        }

        /// <summary>
        /// The HitData argument is not used.
        /// </summary>
        private static void Show(Player p, HitData _)
        {
            try
            {
                if (DamageText.instance != null)
                    DamageText.instance.ShowText(DamageText.TextType.Blocked, p.GetTopPoint(), MagiaLang.Tr("Unik!"), true);
                MagiaGameFx.Show(new[] { "sfx_wishbone_ping", "fx_DvergerMage_Support_hit" }, p.GetCenterPoint(), 1f, 0.5f);
            }
            catch (Exception e) { MagiaLog.Site("PerthoLuck.Show", e); }
        }
    }
}
