/*
 * Turns the time the local player spends in any form or in raven flight into a growing flow
 * burden. Tick resets all state and releases the "forma:czas" burden whenever the player is not
 * local or no form is active. Otherwise it starts a timer on the first in-form tick, grows the
 * load each frame and holds it through MagiaEnergy.BurdenHold. When the hold signals exhaustion,
 * the burden is released, s_ended latches and one active form is ended; the latch blocks any
 * repeat until InForm drops and resets it.
 */
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>
    /// Ciągły, narastający odpływ Y za każdą formę LPM i kruczy lot. Wyczerpanie kończy formę.
    /// </summary>
    internal static class AnsuzFormUpkeep
    {
        /// <summary>
        /// A value of -1 means no form is being timed.
        /// </summary>
        private static float s_since = -1f;
        private static float s_grow = 0f;
        /// <summary>
        /// The Eihwaz travel multiplier, captured once when a form starts.
        /// </summary>
        private static float s_bond = 1f;
        /// <summary>
        /// Set once the form has been ended for lack of flow, and cleared only when InForm goes
        /// false.
        /// </summary>
        private static bool s_ended;

        private static bool ShiftHeld()
        {
            try
            {
                return ZInput.GetButton("Run") || ZInput.GetButton("JoyRun") ||
                       Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            }
            catch { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }
        }

        /// <summary>Mnożnik podróży z Eihwaz (Związanie) dla formy zwierzęcej/kruka; 1 bez aktywnego Eihwaz.</summary>
        private static float BondMul(Player p)
        {
            try
            {
                return MagiaRuniczna.MagiaSynergy.EihwazAnsuzEnabled() && MagiaRuniczna.MagiaSynergy.PlayerHasActiveEihwaz(p)
                    ? MagiaRuniczna.MagiaSynergy.EihwazAnsuzTravelMul(true) : 1f;
            }
            catch (System.Exception e)
            {
                MagiaRuniczna.MagiaLog.Site("AnsuzFormUpkeep.BondMul", e);
                return 1f;
            }
        }

        internal static bool InForm
        {
            get
            {
                return AnsuzExtraForm.LocalOn || AnsuzWolf.LocalOn || AnsuzSerpent.LocalOn || AnsuzDrake.LocalOn || AnsuzFlight.LocalFlying;
            }
        }

        internal static float Seconds
        {
            // Returns -1 outside a form, otherwise the seconds elapsed since the form started.
            get { return s_since < 0f ? -1f : Time.time - s_since; }
        }

        internal static void Tick(Player p)
        {
            if (p == null || p != Player.m_localPlayer || !InForm)
            {
                s_since = -1f;
                s_grow = 0f;
                s_ended = false;
                MagiaRuniczna.MagiaEnergy.BurdenRelease("forma:czas");
                return;
            }
            // Timing also restarts when Time.time is behind the stored start.
            if (s_since < 0f || Time.time < s_since)
            {
                s_since = Time.time;
                s_grow = 0f;
                s_bond = BondMul(p); // Bond liczony raz na formę, bez retroaktywnego szarpnięcia przy zmianie wieży
            }
            // Clamping deltaTime to 0.1 means one long frame adds at most a tenth of a second of
            // growth.
            s_grow = MagiaRuniczna.MagiaCircleUpkeep.FormGrowStep(s_grow, Mathf.Clamp(Time.deltaTime, 0f, 0.1f), ShiftHeld());
            // Under Rules549 the bond multiplier shapes the load; otherwise the raw growth value
            // is used.
            float ext = MagiaRuniczna.AnsuzFlowFormRules.Rules549 ? MagiaRuniczna.Flow549Rules.GrowLoad(s_grow, s_bond) : s_grow;
            if (AnsuzSerpent.LocalOn) ext = MagiaRuniczna.AnsuzFlowFormRules.SerpentScale(ext);
            // Nothing is held after the form has ended or while the load is not positive.
            if (s_ended || ext <= 0f)
            {
                MagiaRuniczna.MagiaEnergy.BurdenRelease("forma:czas");
                return;
            }
            // A false result leaves the hold in place and the form continues. A true result is
            // treated as running out of flow.
            if (!MagiaRuniczna.MagiaEnergy.BurdenHold("forma:czas", ext)) return;
            MagiaRuniczna.MagiaEnergy.BurdenRelease("forma:czas");
            s_ended = true;
            try
            { RuneOfAnsuzPlugin.Log.LogInfo("0.40.523: przemiana trwa " + ((Time.time - s_since) / 60f).ToString("0.0")
                + " min, wzrost obciążenia " + ext.ToString("0.0#") + " Y/s ponad wolny przepływ – koniec formy"); }
            catch (System.Exception e) { MagiaRuniczna.MagiaLog.Site("AnsuzFormUpkeep.Tick#1", e); }
            // Only one form is ended per exhaustion, checked in this order: extra form, wolf,
            // serpent, drake, then raven landing.
            if (AnsuzExtraForm.LocalOn)
            {
                AnsuzExtraForm.End("brak przepływu");
                return;
            }

            if (AnsuzWolf.LocalOn)
            {
                p.Message(MessageHud.MessageType.Center, AnsuzOutText.Form(true), 0, null);
                AnsuzWolf.End("eitr");
                return;
            }

            if (AnsuzSerpent.LocalOn)
            {
                p.Message(MessageHud.MessageType.Center, AnsuzOutText.Form(true), 0, null);
                AnsuzSerpent.End("eitr");
                return;
            }
            if (AnsuzDrake.LocalOn)
            {
                p.Message(MessageHud.MessageType.Center, AnsuzOutText.Form(true), 0, null);
                AnsuzDrake.End("eitr");
                return;
            }

            if (AnsuzFlight.LocalFlying && AnsuzFlight.Local != null)
            {
                // Raven flight ends through a landing request rather than an End call, and only
                // when a local flight object exists.
                AnsuzFlight.Local.RequestLand(true, "eitr");
            }
        }
    }
}
