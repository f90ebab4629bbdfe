/*
 * Runs a channelled growth beam: every frame it draws energy through a resin flow or checks the
 * player's raw eitr, then draws a vine-styled ribbon toward the aim point and sets a hint. Every
 * quarter second it also charges raw eitr when no resin flow is on and refreshes the growth status
 * effect on the caster and on tamed characters the beam crosses. Register must run before the
 * effect can be found by hash. When energy runs out, Tick sets a dry flag that stops every later
 * tick until Hide clears it along with the timer, ribbon and hint.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using MagiaRuniczna;
using Object = UnityEngine.Object;
using UnityEngine;

namespace RuneOfJeran
{
    internal static class JeranStream
    {
        internal const float EitrPerSecond = 6f;

        internal static void Register()
        {
            // The flag makes repeated calls add the status effect only once.
            if (s_reg) return;
            s_reg = true;
            SE_JeranGrowth se = ScriptableObject.CreateInstance<SE_JeranGrowth>();
            se.name = "SE_JeranGrowth";
            se.m_name = "Wzmocnienie wzrostu";
            se.m_tooltip = "Siła ciosu i odnawianie kondycji są trochę większe.";
            se.m_ttl = 4f;
            se.m_speedModifier = 0f;
            // Damage and stamina-regen multipliers are 1 plus StreamPower, so a power of 0.05
            // gives 1.05 for both.
            float add = 1f + RuneOfJeranPlugin.StreamPower();
            se.m_damageModifier = add;
            se.m_staminaRegenMultiplier = add;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        internal static void Tick(Player p, int level)
        {
            if (p == null || _dry) return;
            // Cost of one quarter-second step: 6 × 0.25 = 1.5 eitr.
            float keep = EitrPerSecond * 0.25f;
            bool slow = Time.time >= _next;
            bool resin = MagiaEnergy.SatStreamJeranOn;
            float drain = resin ? MagiaEnergy.SatStreamCost(EitrPerSecond * Time.deltaTime) : 0f;
            // With resin, the beam breaks when the grant falls more than 0.1% short of this
            // frame's drain; without resin, raw eitr is checked only on quarter-second steps.
            bool broke = resin
                ? MagiaEnergy.FlowGrant("strumien:Jeran", drain) < drain * 0.999f
                : slow && !MagiaEnergy.HaveRaw(p, keep);
            if (broke)
            {
                _dry = true;
                s_ribbon.Hide();
                MagiaHintHud.Clear("Jeran.strumien");
                // _told limits the break message to one every 1.4 seconds.
                if (Time.time >= _told)
                {
                    _told = Time.time + 1.4f;
                    p.Message(MessageHud.MessageType.Center, "Strumień wzrostu się urwał.", 0, null);
                }
                return;
            }

            float range = RuneOfJeranPlugin.StreamRangeFor(level);
            MagiaBeam.Aim(p, range, out Vector3 from, out Vector3 to, false);
            var look = new MagiaBeam.RibbonLook
            {
                Core = new Color(0.45f, 0.92f, 0.22f), Veil = new Color(0.95f, 0.78f, 0.22f, 0.55f),
                Amp = 0.26f, Freq = 4.2f, Speed = 2.2f,
                CoreWidth = 0.09f, VeilWidth = 0.15f, TipScale = 0.18f,
                Vine = true,
            };
            if (MagiaCastPresentation.Enabled) MagiaHandCast.Stream(p, s_ribbon, "Jeran", to, look);
            else
            {
                s_ribbon.Draw("JeranStrumien", from, to, look);
                MagiaPeerLook.Stream(p, "Jeran", from, to, look);
            }
            MagiaHintHud.Set("Jeran.strumien",
                "<color=#C6E07A>Strumień wzrostu  •  do " + range.ToString("0") + " m  •  "
                + EitrPerSecond.ToString("0")
                + " eitru na sekundę  •  siła ciosu i kondycja, najwyżej pięć procent  •  E stawia krąg</color>", 36f);

            // The rest runs only once per quarter second.
            if (!slow) return;
            _next = Time.time + 0.25f;
            // The resin path already paid this frame through FlowGrant, so raw eitr is charged
            // only without it.
            if (!resin) MagiaEnergy.Pay(p, keep, EnergyUse.Channel);
            Touch(p);
            List<Character> hits = MagiaBeam.Collect(from, to, 0.9f);
            for (int i = 0; i < hits.Count; i++)
            {
                Character c = hits[i];
                if (c == null) continue;
                // Only the caster or tamed characters on the beam get the effect; other hits are
                // ignored.
                if (c == p || c.IsTamed()) Touch(c);
            }
        }

        private static void Touch(Character ch)
        {
            try
            {
                SEMan sem = ch.GetSEMan();
                if (sem == null) return;
                StatusEffect g = sem.GetStatusEffect(SE_JeranGrowth.Hash);
                // An existing effect is kept and refreshed rather than added again.
                if (g == null) g = sem.AddStatusEffect(SE_JeranGrowth.Hash, true, 0, 0f, -1);
                if (g != null)
                {
                    try
                    {
                        // If this ttl lookup throws, the error is logged and the timer still
                        // resets with the ttl the effect already has.
                        g.m_ttl = MagiaBeltPas684.JeranStreamTtl();
                    }
                    catch (Exception e)
                    {
                        MagiaLog.Site("JeranStream.Ttl", e);
                    }
                    g.ResetTime();
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("JeranStream.Touch#1", e);
            }
        }

        internal static void Hide()
        {
            // Clearing _dry lets the next Tick start again, and _next = 0 makes that tick a
            // quarter-second step at once.
            MagiaHandCast.StopStream(Player.m_localPlayer);
            _dry = false;
            _next = 0f;
            s_ribbon.Hide();
            MagiaHintHud.Clear("Jeran.strumien");
        }

        private static readonly MagiaBeam.Ribbon s_ribbon = new MagiaBeam.Ribbon();
        private static bool s_reg;
        private static float _next;
        /// <summary>
        /// Time before which the break message stays silent.
        /// </summary>
        private static float _told;
        /// <summary>
        /// Set when energy runs out; Tick does nothing while it is true.
        /// </summary>
        private static bool _dry;
    }

    internal static class JeranWheelBlock
    {
        private static bool _consume;
        internal static bool Consume
        {
            get => _consume;
            // Every change is mirrored into the scroll latch under "Jeran".
            set { _consume = value; MagiaScrollLatch.Set("Jeran", value); }
        }
        internal static void TryApply(Harmony harmony) => MagiaScrollLatch.Ensure(harmony);
        internal static int ReadNotch() => MagiaScrollLatch.LatchedNotch();
    }
}
