/*
 * Overrides the player's m_swimSpeed with a serpent speed computed from cruise, sprint and a blend
 * value, with defaults of 15 and 22.5 when the config entries are null. The game's own speed is
 * saved on the first Tick and written back by Reset. Diag builds one status line from the dive
 * depth, the water level, speeds and the other serpent features' DiagText, and passes it to
 * MagiaLog.Throttled with a 3-second interval.
 */
using BepInEx.Logging;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfAnsuz
{
    // Wąż pływa szybciej. m_swimSpeed jest ustawiane na każdej klatce, między prędkością marszową a sprintem.
    internal static class AnsuzSerpentSwim
    {
        /// <summary>
        /// -1 means the game's speed has not been captured yet. Reset returns it to -1 so the next
        /// Tick captures it again.
        /// </summary>
        private static float s_base = -1f;

        internal static bool On
        {
            get { return RuneOfAnsuzPlugin.SerpentSwimV1 == null || RuneOfAnsuzPlugin.SerpentSwimV1.Value; }
        }

        internal static float Cruise
        {
            get { return RuneOfAnsuzPlugin.SerpentCruise == null ? 15f : RuneOfAnsuzPlugin.SerpentCruise.Value; }
        }

        internal static float Sprint
        {
            get { return RuneOfAnsuzPlugin.SerpentSprint == null ? 22.5f : RuneOfAnsuzPlugin.SerpentSprint.Value; }
        }

        internal static void Tick(Player p, float blend)
        {
            if (p == null) return;
            if (s_base < 0f) s_base = p.m_swimSpeed;
            p.m_swimSpeed = AnsuzSerpentSwimRules.SwimSpeedField(
                On, s_base, Cruise, Sprint, blend);
        }

        internal static void Reset(Player p)
        {
            if (p != null && s_base >= 0f) p.m_swimSpeed = s_base;
            s_base = -1f;
        }

        // Okresowy wpis diagnostyczny o pływaniu węża.
        internal static void Diag(Player p, float blend, bool shift)
        {
            if (p == null) return;
            var rb = p.GetComponent<Rigidbody>();
            Vector3 v = (rb != null) ? rb.linearVelocity : Vector3.zero;
            // Only horizontal speed is reported, so rising or sinking does not inflate it.
            float spd = new Vector2(v.x, v.z).magnitude;
            float liquid = p.GetLiquidLevel();
            // The body-centre figure uses the same 0.45 m above the feet as ModelCenterAboveFeet.
            MagiaLog.Throttled("ansuz-waz-diag",
                "Wąż: " + (p.IsSwimming() ? "pływa" : "nie pływa") + ", głębokość " + AnsuzSerpentDive.Depth.ToString("0.00") + " m, y " +
                p.transform.position.y.ToString("0.00") + ", woda " + liquid.ToString("0.00") + ", m_swimDepth " +
                p.m_swimDepth.ToString("0.00") + ", prędkość " + spd.ToString("0.0") + " m/s (cel " +
                AnsuzSerpentSwimRules.Speed(Cruise, Sprint, blend).ToString("0.0") + ", klucz " + (On ? "WŁ" : "wył") + "), m_swimSpeed " +
                 p.m_swimSpeed.ToString("0.0") + " (z gry " + s_base.ToString("0.0") + "), Shift " +
                 (shift ? "tak" : "nie") + " " + blend.ToString("0.00") + ", powierzchnia " + (AnsuzSerpentDive.SurfaceOn ? "WŁ" : "wył") +
                 ", środek ciała nad wodą " + (p.transform.position.y + 0.45f - liquid).ToString("0.00") + " m, " +
                 AnsuzSerpentAttract.DiagText() + ", " + AnsuzSerpentFishPickup.DiagText(), 3f, LogLevel.Info);
        }
    }
}
