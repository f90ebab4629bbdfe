/*
 * Keeps the flight cooldown in the player's custom data as an absolute Unix-seconds deadline,
 * stored as invariant-culture text. Start writes the deadline and Clear removes it. Remaining
 * reads the deadline together with any cooldown status effect, takes the longer of the two, and
 * trims it to the configured cooldown for the player's guessed level. Writing a deadline removes
 * the legacy key, and so does Remaining whenever it finds it. MigrateClearOnce wipes both stores
 * once per player, guarded by a flag kept in the same data.
 */
using System;
using System.Globalization;
using UnityEngine;
using MagiaRuniczna;

namespace RuneOfAnsuz
{
    /// <summary>Odnowienie lotu zapisane w danych gracza jako czas uniksowy.</summary>
    internal static class AnsuzCooldown
    {
        private const string Key = "MagiaRuniczna_AnsuzCDUntilUnix";
        private const string LegacyKey = "MagiaRuniczna_AnsuzCDUntil";
        // Flaga jednorazowej migracji czyszczącej odnowienie (MigrateClearOnce).
        private const string ClearedFlag = "MagiaRuniczna_AnsuzCdClear03410";

        /// <summary>
        /// If UtcNow throws, this falls back to a value built from time since startup plus a fixed
        /// offset, so deadlines still advance within the session.
        /// </summary>
        private static double NowUnix()
        {
            try
            {
                return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("AnsuzFlight.L1469", ex);
                return Time.realtimeSinceStartupAsDouble + 1.7e9;
            }
        }

        public static void Start(Player p, int level, float seconds = -1f)
        {
            if (p?.m_customData == null) return;
            // A negative argument means the configured cooldown for the level is used. Either way
            // the value is capped before the belt multiplier applies.
            if (seconds < 0f)
                seconds = MagiaBookItem.CapCooldown(RuneOfAnsuzPlugin.Cooldown(level));
            else seconds = MagiaBookItem.CapCooldown(seconds);
            // Pas mnoży odnowienie.
            try { seconds *= MagiaBeltAW.CooldownMul(); } catch (Exception mbe) { MagiaLog.Site("AnsuzCooldown.Pas", mbe); }
            // Bardzo krótkie odnowienie: wyczyść zamiast zapisywać.
            if (seconds <= 0.5f) { Clear(p); return; }
            // Example: a 30 s cooldown times a belt multiplier of 0.5 stores now + 15 as the
            // deadline.
            double until = NowUnix() + seconds;
            p.m_customData[Key] = until.ToString(CultureInfo.InvariantCulture);
            // Writing the new key removes the old one, so only one saved deadline remains.
            p.m_customData.Remove(LegacyKey);
        }

        public static void Clear(Player p)
        {
            try
            {
                if (p?.m_customData == null) return;
                p.m_customData.Remove(Key);
                p.m_customData.Remove(LegacyKey);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.Clear#1", ex); }
        }
        /// <summary>Jednorazowa migracja: czyści zapisane odnowienie i status odnowienia.</summary>
        public static void MigrateClearOnce(Player p)
        {
            if (p?.m_customData == null) return;
            string flag;
            if (p.m_customData.TryGetValue(ClearedFlag, out flag) && flag == "1") return;
            // This is checked before clearing, so the notice is shown only to players who actually
            // had a cooldown.
            bool hadLeftover = p.m_customData.ContainsKey(LegacyKey) || p.m_customData.ContainsKey(Key)
                || AnsuzStatus.HaveCooldown(p);
            Clear(p);
            try { AnsuzStatus.ClearCooldown(p); } catch (Exception cdE) { MagiaLog.Site("AnsuzFlight.MigrateClearOnce#1", cdE); }
            // The flag is set even when nothing was cleared, so the wipe runs at most once per
            // player's data.
            p.m_customData[ClearedFlag] = "1";
            if (hadLeftover)
            {
                try { RuneOfAnsuzPlugin.Log.LogInfo("Ansuz: wyczyszczono stare odnowienie (migracja 0.34.10)"); } catch (Exception le) { MagiaLog.Site("AnsuzFlight.MigrateClearOnce#2", le); }
                try { p.Message(MessageHud.MessageType.Center, "Ansuz: odnowienie zresetowane", 0, null); } catch (Exception me) { MagiaLog.Site("AnsuzFlight.MigrateClearOnce#3", me); }
            }
        }

        /// <summary>
        /// Remainders of 0.2 s or less count as ready.
        /// </summary>
        public static bool IsOnCooldown(Player p) { return Remaining(p) > 0.2f; }
        /// <summary>Pozostały czas odnowienia w sekundach (0 gdy gotowe).</summary>
        public static float Remaining(Player p)
        {
            try
            {
                if (p?.m_customData == null) return 0f;
                float fromSE = 0f;
                try
                {
                    // Status-effect time counts only when AnsuzStatus reports a cooldown. If this
                    // throws, the value stays 0 and the saved deadline decides.
                    if (AnsuzStatus.HaveCooldown(p))
                    {
                        var se = p.GetSEMan()?.GetStatusEffect("SE_RuneOfAnsuzCD".GetStableHashCode());
                        if (se != null) fromSE = Mathf.Max(0f, se.GetRemaningTime());
                    }
                }
                catch (Exception ex) { MagiaLog.Site("AnsuzFlight.Remaining#1", ex); }
                float fromSave = 0f;
                string raw;
                if (p.m_customData.TryGetValue(Key, out raw))
                {
                    double until;
                    // A stored value that cannot be parsed counts as no saved cooldown.
                    if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out until))
                        fromSave = Mathf.Max(0f, (float)(until - NowUnix()));
                }
                if (p.m_customData.ContainsKey(LegacyKey)) p.m_customData.Remove(LegacyKey);
                // The longer of the two sources wins; e.g. a status effect at 12 s and a save at
                // 20 s give 20 s.
                float sec = Mathf.Max(fromSE, fromSave);
                // Zapis dłuższy niż odnowienie z configu — przytnij.
                float capS = MagiaBookItem.CapCooldown(RuneOfAnsuzPlugin.Cooldown(GuessLevel(p)));
                // Example: with a cap of 30 s, a remainder of 100 s exceeds 30.5, so it becomes 30
                // and the stored deadline is rewritten as now + 30. A cap of 0.2 s or less clears
                // the save instead.
                if (sec > capS + 0.5f)
                {
                    sec = capS;
                    if (sec > 0.2f)
                    {
                        p.m_customData[Key] = (NowUnix() + sec).ToString(CultureInfo.InvariantCulture);
                        p.m_customData.Remove(LegacyKey);
                    }
                    else Clear(p);
                }
                return sec;
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.L1554", ex); return 0f; }
        }

        /// <summary>
        /// Prefers the active flight's level, then the equipped rune's clamped quality. It defaults
        /// to 4 when neither is known or the lookup throws.
        /// </summary>
        private static int GuessLevel(Player p)
        {
            try
            {
                if (AnsuzFlight.Local != null && AnsuzFlight.Local.Level > 0)
                    return AnsuzFlight.Local.Level;
                var rune = RuneCaster.GetEquippedRune(p);
                if (rune != null) return RuneOfAnsuzPlugin.ClampLevel(rune.m_quality);
            }
            catch (Exception ex) { MagiaLog.Site("AnsuzFlight.GuessLevel#1", ex); }
            return 4;
        }

        public static string FormatLeft(Player p)
        {
            float r = Remaining(p);
            // Example: 125 s prints "2 min 5 s". Under a minute only seconds are shown, e.g. "42
            // s".
            if (r >= 60f) return string.Format("{0} min {1:0} s", (int)(r / 60f), r % 60f);
            return string.Format("{0:0} s", r);
        }
    }
}
