using System;

namespace MagiaRuniczna
{
    // 9.2.4: czysta matematyka tekstury up.2 RaidhoCloud i punktu "przed graczem" – bez Unity API.
    internal static class MagiaRaidho924Rules
    {
        // Gęściejsze, mniejsze kłębki na mniejszym ciele.
        internal const float PuffSizeMin = 0.24f;
        internal const float PuffSizeMax = 0.38f;
        internal const int PuffMaxParticles = 1100;
        internal const float PuffRate = 620f;
        internal const float PuffAlpha = 0.70f;
        internal const float PuffAlphaHi = 0.85f;
        internal const float BodyMaterialAlpha = 1.0f;
        internal const float DiscFlatY = 0.1f;
        internal const float PuffLifeMin = 0.55f;
        internal const float PuffLifeMax = 1.05f;

        // Tekstura miękkiego kłębu: Gaussa z przygaszonym brzegiem – alfa w rogach i przy
        // krawędzi MUSI być 0, inaczej wraca kwadrat.
        internal const int PuffTexSize = 128;

        // Punkt wolnego przejścia przed graczem: 2–3 m przed kierunek patrzenia, na ziemi.
        internal const float AheadDefault = 2.5f;
        internal const float AheadMin = 0f;
        internal const float AheadMax = 5f;
        internal const float WallMargin = 0.6f;

        internal static bool BodyShapeIsRound(string shapeName)
        {
            return shapeName == "Sphere" || shapeName == "Circle" || shapeName == "Hemisphere";
        }

        /// <summary>Wygładzenie Hermite'a między e0 a e1, kształt Unity SmoothStep.</summary>
        private static float Smooth(float e0, float e1, float x)
        {
            float t = (x - e0) / (e1 - e0);
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            return t * t * (3f - 2f * t);
        }

        /// <summary>Alfa kłębka w punkcie znormalizowanej odległości r01 ze środka (0 = środek).
        /// Gauss z przygaszonym brzegiem MUSI dawać 0 przy r01 ≥ 0.96 – nie zostaje ramka ani odcięcie
        /// kwadratu; przygaszanie brzegu zaczyna się przy r01 = 0.55.</summary>
        internal static float PuffTexAlpha(float r01)
        {
            // Hard cutoff at 0.96 so edges and corners come out exactly 0, not just small.
            if (r01 >= 0.96f) return 0f;
            // Example: r01 = 0.5 gives exp(-0.8) ≈ 0.45 before damping.
            float core = (float)Math.Exp(-3.2f * r01 * r01);
            // Edge damping reuses PuffLifeMin, 0.55, as the start radius; changing that lifetime
            // constant also moves the texture falloff.
            float life = 1f - Smooth(PuffLifeMin, 0.96f, r01);
            return core * life;
        }

        /// <summary>Odległość piksela (x,y) od środka tekstury, znormalizowana: 0 w środku,
        /// 1 w połowie boku (kwadratowa tekstura·0.5 to promień dysku), 1.41 w rogu.</summary>
        internal static float TexRadius(int x, int y, int size)
        {
            // Using size - 1 puts the centre between pixels 63 and 64 for size 128, so every frame
            // pixel has radius at least 1.
            float half = (size - 1) * 0.5f;
            float dx = (x - half) / half;
            float dy = (y - half) / half;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        internal static float ClampAhead(float m)
        {
            // NaN or infinity becomes the 2.5 m default rather than being clamped.
            if (float.IsNaN(m) || float.IsInfinity(m)) return AheadDefault;
            return m < AheadMin ? AheadMin : (m > AheadMax ? AheadMax : m);
        }

        /// <summary>2–3 m, w granicach 0–5, ale nigdy przez ścianę: jeśli na drodze jest ściana,
        /// przejście cofa się przed nią (najmniej AheadMin, czyli punkt wraca pod gracza).
        /// wallHit/wallDist = zwrot Physics.Raycast i jego dystans.</summary>
        internal static float AheadDistance(float want, bool wallHit, float wallDist)
        {
            float dist = ClampAhead(want);
            // A wall 1.5 m ahead gives 1.5 - 0.6 = 0.9 m; a wall under 0.6 m away gives 0, putting
            // the point under the player.
            if (wallHit) dist = Math.Min(dist, Math.Max(AheadMin, wallDist - WallMargin));
            return dist;
        }

        /// <summary>Punkt leżący [dist] m od (px,pz) w poziomie kierunku (fx,fz);
        /// bez (znaczącego) kierunku – pod (px,pz).</summary>
        internal static void AheadPoint(float px, float pz, float fx, float fz, float dist, out float x, out float z)
        {
            float len = (float)Math.Sqrt(fx * fx + fz * fz);
            // Only the horizontal direction is used and normalised, so looking up or down does not
            // shorten the step; a near-zero direction falls back to the player's position.
            if (len < 0.001f || dist <= 0f) { x = px; z = pz; return; }
            x = px + fx / len * dist;
            z = pz + fz / len * dist;
        }

        /// <summary>Y punktu: wysokość gruntu, jeśli jest znana (groundKnown) i różni się
        /// od stóp najwyżej o 3 m – inaczej stopy (dach, mostek, jaskinia).</summary>
        internal static float AheadY(float feetY, bool groundKnown, float groundY)
        {
            // A ground height more than 3 m from the feet is treated as roof or cave ceiling and
            // ignored.
            if (!groundKnown || float.IsNaN(groundY) || Math.Abs(groundY - feetY) > 3f) return feetY;
            return groundY;
        }

        /// <summary>Ciche twarde testy pełne (dowód SelfTest924); false + treść = które założenie padło.</summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            if (!BodyShapeIsRound("Sphere") || BodyShapeIsRound("Box"))
            { why = "ciało chmury: okrągły dysk, nie pudełko"; return false; }

            // Tekstura: środek 1, brzeg/rogi 0, monotoniczny spadek.
            if (PuffTexAlpha(0f) < 0.999f || PuffTexAlpha(0.96f) != 0f || PuffTexAlpha(1.20f) != 0f)
            { why = "tekstura: środek 1, brzeg i rogi 0"; return false; }
            float prev = 2f;
            for (int i = 0; i <= 100; i++)
            {
                float a = PuffTexAlpha(i / 100f);
                if (a > prev + 1e-6f) { why = "alfa kłębka maleje monotonicznie"; return false; }
                prev = a;
            }
            if (PuffTexAlpha(0.9f) > 0.02f || PuffTexAlpha(0.5f) < 0.2f)
            { why = "pióro: miękki środek, prawie zero przy brzegu"; return false; }

            // Brzeg kwadratowej tekstury: każdy piksel ramki = odległość ≥1 od środka,
            // więc poza dyskiem r01<0.96 alfa musi być 0.
            int size = PuffTexSize;
            for (int i = 0; i < size; i++)
            {
                if (PuffTexAlpha(TexRadius(i, 0, size)) != 0f || PuffTexAlpha(TexRadius(0, i, size)) != 0f ||
                    PuffTexAlpha(TexRadius(i, size - 1, size)) != 0f || PuffTexAlpha(TexRadius(size - 1, i, size)) != 0f)
                { why = "brzeg tekstury musi mieć alfę 0"; return false; }
            }

            // Odległość przed graczem: ograniczenie do 0–5 m.
            if (ClampAhead(-1f) != 0f || ClampAhead(9f) != 5f || ClampAhead(float.NaN) != AheadDefault)
            { why = "odległość przed graczem 2–3 m, w granicach 0–5"; return false; }
            if (Math.Abs(AheadDistance(AheadDefault, true, 1.5f) - 0.9f) > 1e-4f ||
                AheadDistance(AheadDefault, false, 0f) != AheadDefault || AheadDistance(AheadDefault, true, 0.3f) != AheadMin)
            { why = "przed ścianą przejście się cofa"; return false; }

            // Punkt: 2–3 m w kierunku patrzenia; brak kierunku → pod graczem.
            AheadPoint(10f, 10f, 0f, 2f, AheadDefault, out float bx, out float bz);
            // Direction (0, 2) normalises to (0, 1), so 2.5 m ahead of (10, 10) is (10, 12.5).
            if (Math.Abs(bx - 10f) > 1e-4f || Math.Abs(bz - 12.5f) > 1e-4f)
            { why = "punkt 2,5 m w kierunku patrzenia"; return false; }
            AheadPoint(10f, 10f, 0f, 0f, AheadDefault, out bx, out bz);
            if (bx != 10f || bz != 10f)
            { why = "brak kierunku → pod graczem"; return false; }

            // Y na ziemi przy podłodze i dachu/jaskini: różnica >3 m zostaje przy stopach.
            if (AheadY(5f, true, 4.2f) != 4.2f || AheadY(5f, true, 12f) != 5f || AheadY(5f, false, 0f) != 5f)
            { why = "Y z ziemi, ale nie z dachu/jaskini (±3 m)"; return false; }
            why = "924: chmura z ~1100 miękkich kłębów w okrągłym dysku (brzeg tekstury 0), Bifrost z Q 2,5 m przed graczem na ziemi";
            return true;
        }
    }
}
