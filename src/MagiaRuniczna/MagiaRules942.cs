using System;

namespace MagiaRuniczna
{
    // 0.40.942: stół Norn – spokojna woda, tarcza z rzeźbą terenu, pierścienie energii,
    // przyciski przytrzymania, esencja z panelu, poza ładowania, mgła mapy.
    internal static class MagiaNorn942Rules
    {
        // Spokojna woda: wiatr w kole najwyżej 0,06.
        internal const float CalmMax = 0.06f;

        internal static float CalmIntensity(float wind)
        {
            if (float.IsNaN(wind) || float.IsInfinity(wind)) return CalmMax;
            return Math.Max(0f, Math.Min(wind, CalmMax));
        }

        /// <summary>Ile fal zostaje w kole: wiatr po wyciszeniu do wiatru przed (0,6 → 0,1).</summary>
        internal static float WaveFactor(float wind)
        {
            if (float.IsNaN(wind) || wind <= CalmMax) return 1f;
            return CalmIntensity(wind) / wind;
        }

        // Rzeźba tarczy: woda = 0, szczyt = 1; rozpiętość co najmniej 20 m, żeby płaski teren nie był wzmacniany.
        internal const float MinSpan = 20f;

        internal static float Norm01(float h, float min, float max, float water)
        {
            if (float.IsNaN(h) || h <= water) return 0f;
            float lo = Math.Max(min, water);
            float span = Math.Max(max - lo, MinSpan);
            float v = (h - lo) / span;
            return v <= 0f ? 0f : v >= 1f ? 1f : v;
        }

        /// <summary>Wygaszenie rzeźby ku brzegowi tarczy: 1 do 0,7 promienia, 0 od 0,98.</summary>
        internal static float EdgeFade(float rn)
        {
            if (float.IsNaN(rn) || rn >= 0.98f) return 0f;
            if (rn <= 0.7f) return 1f;
            float t = (rn - 0.7f) / 0.28f;
            return 1f - t * t * (3f - 2f * t);
        }

        // Pierścień energii: rdzeń, poświata, aureola (promień rurki i alfa warstwy).
        internal static readonly float[] RingLayerR = { 0.018f, 0.045f, 0.09f };
        internal static readonly float[] RingLayerA = { 0.85f, 0.35f, 0.12f };
        // Obrót warstw w stopniach na sekundę.
        internal static readonly float[] RingSpin = { 6f, -4f, 2.5f };

        /// <summary>Łagodny puls warstwy: 0,78–1.</summary>
        internal static float Pulse(float t, int layer)
        {
            return 0.89f + 0.11f * (float)Math.Sin(t * (1.3f + 0.4f * layer) + layer * 2.1f);
        }

        internal const int HoldPrep = 1, HoldHeat = 2;

        /// <summary>
        /// Przycisk „Wlej” (1) działa jak wlewanie przy długim E: tylko bez żaru i przegrzania;
        /// „Wycisz” (2) tylko gdy jest żar. Oba wymagają przepływu w zasięgu.
        /// </summary>
        internal static bool HoldEnabled(int kind, MagiaNornRules.State st, bool flowOn)
        {
            if (!flowOn) return false;
            if (kind == HoldHeat) return st.Heat > 0f;
            if (kind == HoldPrep) return st.Heat <= 0f && !st.Hot && (st.Cap <= 0f || st.Prep < st.Cap);
            return false;
        }

        /// <summary>Esencja z panelu: +1 (0), +10 (1), wszystko (2), przycięta do ekwipunku i miejsca w puli.</summary>
        internal static int EssAmount(int mode, int inInventory, int room)
        {
            int want = mode == 0 ? 1 : mode == 1 ? 10 : int.MaxValue;
            return Math.Max(0, Math.Min(want, Math.Min(inInventory, room)));
        }

        /// <summary>Krótki zegar: 29:59, a od godziny 1:05:00.</summary>
        internal static string ShortClock(int sec)
        {
            if (sec < 0) sec = 0;
            int h = sec / 3600, m = sec / 60 % 60, s = sec % 60;
            return h > 0 ? h + ":" + m.ToString("00") + ":" + s.ToString("00") : m + ":" + s.ToString("00");
        }

        internal static string ZoneName(int kind, string env)
        {
            switch (kind)
            {
                case MagiaNornRules.ZoneWeather: return "pogody" + (string.IsNullOrEmpty(env) ? "" : " (" + env + ")");
                case MagiaNornRules.ZoneRepel: return "odpędzania";
                case MagiaNornRules.ZoneCalm: return "spokojnej wody";
                default: return "?";
            }
        }

        /// <summary>
        /// Poza ładowania (942): 1 = start emotki, 2 = stop, 0 = nic. moved blokuje wznowienie
        /// do końca tego ładowania.
        /// </summary>
        internal static int PoseStep(bool enabled, bool charging, bool moving, bool active, bool playing,
            float now, float startedAt, ref bool moved)
        {
            if (!enabled) return active ? 2 : 0;
            if (!charging) { moved = false; return active ? 2 : 0; }
            if (moving) { moved = true; return active ? 2 : 0; }
            if (moved) return 0;
            if (!active) return 1;
            if (!playing && now - startedAt >= 0.25f) return 1;
            return 0;
        }

        // Minimap.m_explored w tej wersji gry.
        internal static bool FogFieldTypeOk(string typeName)
        {
            return string.Equals(typeName, "System.Collections.BitArray", StringComparison.Ordinal);
        }
    }
}
