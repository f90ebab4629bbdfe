using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    // v0.42.218: nadwyżka kamieni rosy na trwającym kręgu. Każdy kamień ponad koszt wydłuża
    // krąg według tego samego kursu co bieżący czas zaklęcia (czas nominalny / koszt kamieni).
    // Dodatek nie przekracza czasu nominalnego (łącznie MaxMult × nominalny) ani twardego
    // limitu czasu zaklęcia.
    internal static class CircleLifeOverRules
    {
        internal const float MaxMult = 2.0f; // sufit nadwyżki: do pełnego czasu nominalnego łącznie
        private const float Eps = 1e-4f;

        private static float Clean(float v)
        {
            // NaN, infinities and negatives all count as 0, so no rate or cap can turn negative or
            // NaN.
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v;
        }

        // Ile sekund nominalnego czasu zaklęcia przypada na kamień (0 przy niepoprawnych danych).
        internal static float SecPerY(float nominalSec, float castCost)
        {
            float cost = Clean(castCost);
            // Rate in seconds per stone. For example, 120 s nominal at a cost of 60 gives 2 s per
            // stone; a cost near 0 gives 0, which turns off both extra time and room.
            return cost <= Eps ? 0f : Clean(nominalSec) / cost;
        }

        // Największy dodatek: sufit MaxMult i twardy limit czasu zaklęcia.
        internal static float ExtraCapSec(float nominalSec, float hardMaxSec)
        {
            float nominal = Clean(nominalSec);
            // The extra time is at most nominal × (MaxMult − 1). With a hard limit it shrinks to
            // the headroom: 300 s nominal under 480 s allows 180 s, and 600 s nominal under 480 s
            // allows 0.
            float cap = nominal * (MaxMult - 1f);
            if (hardMaxSec > 0f)
            {
                float headroom = Clean(hardMaxSec) - nominal;
                if (headroom < cap) cap = headroom;
            }
            return cap > 0f ? cap : 0f;
        }

        internal static float Overflow(float collected, float cost)
        {
            float room = Clean(collected) - Clean(cost);
            return room > 0f ? room : 0f;
        }

        internal static float ExtraSec(float collected, float cost, float nominalSec, float hardMaxSec)
        {
            float extra = Overflow(collected, cost) * SecPerY(nominalSec, cost);
            float cap = ExtraCapSec(nominalSec, hardMaxSec);
            return extra < cap ? extra : cap;
        }

        internal static float RoomY(float collected, float cost, float nominalSec, float hardMaxSec)
        {
            float perY = SecPerY(nominalSec, cost);
            if (perY <= 0f) return 0f;
            // Stones that still fit before the cap. For 120 s nominal at cost 60 the cap is 120 s,
            // or 60 stones, so a pool of 60 leaves 60 and a pool of 120 leaves 0.
            float room = ExtraCapSec(nominalSec, hardMaxSec) / perY - Overflow(collected, cost);
            return room > Eps ? room : 0f;
        }

        // Czas jako M:SS.
        internal static string Clock(float sec)
        {
            // Rounds to the nearest whole second: 59.6 s shows as 1:00.
            int s = (int)(Clean(sec) + 0.5f);
            return (s / 60).ToString(CultureInfo.InvariantCulture) + ":"
                + (s % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // Napis pod paskiem: do nasycenia „zebrane / koszt Y", po nasyceniu „350 Y  •  +4:00"
        // (+4:00 to dodatek do czasu nominalnego, a nie całość czasu zaklęcia) i dopisek
        // „(max)" przy limicie; bez keep – null.
        internal static string Text(float collected, float cost, float nominalSec, float hardMaxSec, bool keep)
        {
            float col = Clean(collected);
            float cst = Clean(cost);
            if (!keep || col <= Eps || cst <= Eps) return null;
            CultureInfo c = CultureInfo.InvariantCulture;
            // Below the cost, minus Eps, only progress is shown. At exactly the cost the line
            // switches to "+0:00".
            if (col < cst - Eps) return col.ToString("0", c) + " / " + cst.ToString("0", c) + " Y";
            string line = col.ToString("0", c) + " Y  •  +" + Clock(ExtraSec(col, cst, nominalSec, hardMaxSec));
            // "(max)" appears once no stone can add more time, either at the cap or when the rate
            // is 0.
            return RoomY(col, cst, nominalSec, hardMaxSec) <= Eps ? line + " (max)" : line;
        }

        // Samotest kursu.
        internal static bool SelfTest(out string detail)
        {
            bool Near(float a, float b) { return System.Math.Abs(a - b) < 0.01f; }
            bool ok = true;
            var why = new List<string>();
            Action<bool, string> C = (bool b, string s) => { if (!b) { ok = false; why.Add(s); } };
            C(Near(SecPerY(120f, 60f), 2f), "kurs 120 s / 60 Y = 2 s/Y");
            C(Near(ExtraSec(90f, 60f, 120f, 0f), 60f), "30 Y nadwyżki = +60 s");
            C(Near(ExtraSec(1000f, 60f, 120f, 0f), 120f), "limit 2× nominalny");
            // Twardy zegar 8 min ogranicza dodatek: 300 s nominalnie zostawia 180 s.
            C(Near(ExtraSec(1000f, 60f, 300f, 480f), 180f), "twardy zegar 8 min: 300 + 180");
            C(Near(ExtraCapSec(600f, 480f), 0f), "nominalny ponad zegar = bez dodatku");
            C(Near(RoomY(60f, 60f, 120f, 0f), 60f) && Near(RoomY(120f, 60f, 120f, 0f), 0f), "room w Y");
            C(Near(ExtraSec(50f, 60f, 120f, 0f), 0f), "przed nasyceniem bez dodatku");
            C(Text(30f, 60f, 120f, 0f, true) == "30 / 60 Y", "napis przed nasyceniem: " + Text(30f, 60f, 120f, 0f, true));
            C(Text(90f, 60f, 120f, 0f, true) == "90 Y  •  +1:00", "napis po nasyceniu: " + Text(90f, 60f, 120f, 0f, true));
            C(Text(200f, 60f, 120f, 0f, true) == "200 Y  •  +2:00 (max)", "napis przy limicie: " + Text(200f, 60f, 120f, 0f, true));
            C(Text(90f, 60f, 120f, 0f, false) == null, "bez keep jak dotąd");
            C(Near(ExtraSec(90f, 90f, 120f, 0f), 0f) && Near(ExtraSec(90f, 45f, 120f, 0f), 120f), "kółko w trakcie");
            detail = ok ? "ok" : string.Join("; ", why);
            return ok;
        }
    }
}
