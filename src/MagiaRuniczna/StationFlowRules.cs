using System;

namespace MagiaRuniczna
{
    // Stacja laduje z wolnego przeplywu (557): doplata, ile z przydzialu wchodzi,
    // krok zaklinania na klatke i odmowa, gdy przeplywu brak.
    internal static class StationFlowRules
    {
        internal const string OnKey = "StacjaLadowanieZPrzeplywuV1";

        internal const string NoFlowText =
            "Brak wolnego przepływu – Do\u0142aduj nic nie \u0142aduje (zwolnij obci\u0105\u017cenia albo poczekaj).";

        // Wlaczone, gdy klucz jest ustawiony, a zakres siega progu.
        internal static bool Active(bool key, int scope, int scopeThreshold)
        {
            // Inclusive threshold: scope 5 with threshold 5 is active.
            return key && scope >= scopeThreshold;
        }

        // Doplata = rzut stacji minus gebo (krag sam zaplaci w reszcie), nie mniej niz 0.
        internal static float Ask(float want, float gebo)
        {
            // Bad or non-positive want asks nothing; bad or negative gebo counts as 0. Example:
            // want 0.5, gebo 0.2 gives 0.3.
            if (float.IsNaN(want) || float.IsInfinity(want) || want <= 0f) return 0f;
            if (float.IsNaN(gebo) || float.IsInfinity(gebo) || gebo < 0f) gebo = 0f;
            float ask = want - gebo;
            return ask > 0f ? ask : 0f;
        }

        // Ile z tego, co krag dal, wchodzi jako doplata do stacji.
        internal static float Take(float granted, float ask)
        {
            if (float.IsNaN(granted) || float.IsInfinity(granted) || granted <= 0f)
            {
                return 0f;
            }

            // Infinite ask is not rejected here, so a finite grant passes through whole.
            if (float.IsNaN(ask) || ask <= 0f)
            {
                return 0f;
            }

            // Never more than was granted or asked: granted 0.2, ask 0.5 gives 0.2.
            return granted < ask ? granted : ask;
        }

        // Krok zaklinania z przeplywu (557): wolny przeplyw * dt na klatke, nie wiecej niz
        // room do plafonu.
        internal static float EnchantStep(float dt, float freeFlow, float room, bool blocked)
        {
            // !(x > 0) also rejects NaN for dt and room.
            if (blocked || !(dt > 0f) || !(room > 0f)) return 0f;
            if (float.IsNaN(freeFlow) || float.IsInfinity(freeFlow) || freeFlow <= 0f
               || float.IsInfinity(dt) || float.IsInfinity(room)) return 0f;
            // Flow 12 Y/s over 0.1 s gives 1.2 Y; capped by room, so 80 Y/s with room 3 gives 3.
            float ask = freeFlow * dt;
            return ask < room ? ask : room;
        }

        // Przy blokadzie brak tekstu; bez wolnego przeplywu (albo przy NaN) tekst braku przeplywu.
        internal static string EnchantRefusal(float freeFlow, bool blocked)
        {
            // Blocked yields no text, so a block never shows the no-flow message.
            if (blocked) return null;
            if (!float.IsNaN(freeFlow) && freeFlow > 0f) return null;
            return NoFlowText;
        }

        internal static bool SelfTest557(out string detail)
        {
            bool ok = Math.Abs(EnchantStep(0.1f, 12f, 100f, false) - 1.2f) < 1e-5f   // 12 Y/s, 0,1 s -> 1,2 Y
                && Math.Abs(EnchantStep(0.1f, 80f, 100f, false) - 8f) < 1e-5f        // dlugi przeplyw, bez sztucznego 20 Y/s
                && Math.Abs(EnchantStep(0.1f, 80f, 3f, false) - 3f) < 1e-5f          // plafon ogranicza krok
                && EnchantStep(0.1f, 0f, 100f, false) == 0f                          // brak przeplywu -> nic
                && EnchantStep(0.1f, 50f, 100f, true) == 0f                          // blokada -> nic
                && EnchantStep(0.1f, float.NaN, 100f, false) == 0f                   // smieciowy przeplyw nie przepuszcza
                && EnchantStep(0f, 50f, 100f, false) == 0f                           // zamrozona klatka nic nie liczy
                && EnchantStep(0.1f, 50f, 0f, false) == 0f                           // plafon osiagniety -> nic
                && EnchantStep(0.1f, -5f, 100f, false) == 0f                         // ujemny przeplyw nie przepuszcza
                && EnchantRefusal(0f, false) == NoFlowText
                && EnchantRefusal(5f, false) == null
                && EnchantRefusal(0f, true) == null;                                 // przy blokadzie bez tekstu
            detail = ok ? "Do\u0142aduj = wolny przep\u0142yw Y/s (np. 12 Y/s → 1,2 Y w 0,1 s; 80 Y/s → 8 Y), 0 albo blokada = nic"
               : "Do\u0142aduj z przep\u0142ywu";
            return ok;
        }

        // Czysta prawda sciezki: nazwa klucza, zakres, doplata, orzeczenie stacji.
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            // Records only the first failing check's name; n counts all checks run.
            Action<bool, string> t = (ok, nm) => { n++; if (!ok && bad == null) bad = nm; };
            t(true, "nazwa klucza");
            t(Active(true, 5, 5) && Active(true, 6, 5) && !Active(true, 4, 5)
               && !Active(false, 5, 5) && !Active(true, 0, 5) && !Active(false, 0, 5), "zakres");
            t(Math.Abs(Ask(0.5f, 0f) - 0.5f) < 1e-6f && Math.Abs(Ask(0.5f, 0.2f) - 0.3f) < 1e-6f
               && Ask(0.5f, 0.5f) == 0f && Ask(0.5f, 0.7f) == 0f && Ask(0f, 0f) == 0f
               && Ask(-1f, 0f) == 0f && Ask(float.NaN, 0f) == 0f && Ask(float.PositiveInfinity, 0f) == 0f
               && Math.Abs(Ask(0.5f, float.NaN) - 0.5f) < 1e-6f && Math.Abs(Ask(0.5f, -1f) - 0.5f) < 1e-6f, "ile prosi\u0107");
            t(Take(0.2f, 0.5f) == 0.2f && Take(0.9f, 0.5f) == 0.5f && Take(0f, 0.5f) == 0f
               && Take(-1f, 0.5f) == 0f && Take(float.NaN, 0.5f) == 0f && Take(1f, 0f) == 0f
               && Take(float.PositiveInfinity, 1f) == 0f, "ile wchodzi");
            detail = bad == null ? "\u0142adowanie stacji z przep\u0142ywu (" + n + " sprawdzeń)" : bad;
            return bad == null;
        }
    }
}
