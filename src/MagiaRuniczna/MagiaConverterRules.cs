/*
 * Holds the converter cabinet's fixed names, texts, sizes, ranges and timing values, plus pure
 * helpers. The helpers cover refusal text, glow clamping, the 80 m range test on squared distance,
 * idle spin and bob, the open-permission rule, recipe parsing with a default fallback, and a
 * synthesized click sound. SelfTest checks these values, also runs MagiaConverterGeo.SelfTest, and
 * folds its result into the returned detail.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Logika szafy przetworników (czyste funkcje + samotest), wzorzec
    // MagiaAltarRules: nazwy, stałe, napis zwrotu, granice blasku i zasięgu,
    // obrót i unoszenie w spoczynku, zamek, przepis, szczęk kurka.
    internal static class MagiaConverterRules
    {
        internal const string PrefabName = "MagiaRuniczna_Przetwornik";
        internal const string PieceToken = "$piece_magiaruniczna_przetwornik";
        internal const string PieceTokenKey = "piece_magiaruniczna_przetwornik";
        /// <summary>The converter's box has no name of its own (MagiaConverter clears it).</summary>
        internal const string ContainerName = "";
        internal const string PieceName = "Przetwornik esencji";

        /// <summary>
        /// Hover texts keep the $KEY_Use token and the color and bold tags as literal text.
        /// </summary>
        internal const string LeverHover = "[<color=yellow><b>$KEY_Use</b></color>] Przetwórz na Esencję";
        internal const string LeverHoverBusy = "Przetwarzanie…";
        internal const string BodyHover = "Przetwornik esencji\n[<color=yellow><b>$KEY_Use</b></color>] Otwórz";

        internal const string Station = "piece_workbench";
        internal const string ResIcon = "MagiaRuniczna.Przetwornik.icon.png";

        /// <summary>
        /// SelfTest checks that width times height equals GridSlots, so these three values must
        /// change together.
        /// </summary>
        internal const int GridWidth = 3, GridHeight = 3, GridSlots = 9;

        internal const string RecipeKey = "PrzetwornikPrzepisV1";
        /// <summary>
        /// Default build cost; Recipe also falls back to it when the configured text yields no
        /// entries.
        /// </summary>
        internal const string RecipeDefault = "Stone:30,Bronze:4,SurtlingCore:2";

        internal const string WardKey = "PrzetwornikKamienOchronnyV1";
        internal const bool WardDefault = true;

        internal const string GlowKey = "PrzetwornikBlaskSpoczynkuV1";
        /// <summary>
        /// ClampGlow also returns this default for NaN or infinite input.
        /// </summary>
        internal const float GlowDefault = 0.05f;
        internal const float GlowMin = 0.0f;
        internal const float GlowMax = 1.0f;
        internal const string GlowSection = "1 - Grimuar";

        // Wymiary w metrach.
        internal const float PlinthH = 0.14f;
        internal const float PlinthWBottom = 0.86f;
        internal const float PlinthWTop = 0.74f;
        internal const float BodyH = 0.40f;
        internal const float BodyW = 0.74f;
        /// <summary>
        /// Heights stack: plinth 0.14 plus body 0.40 is 0.54, the circle adds 0.03 for 0.57, the
        /// 0.30 hover puts the cube centre at 0.87, and 0.23 more makes 1.10. SelfTest checks 1.10,
        /// 0.14 and 0.54.
        /// </summary>
        internal const float BodyTop = PlinthH + BodyH;          // 0,54
        internal const float CircleDiameter = 0.74f;
        internal const float CircleH = 0.03f;
        internal const float CircleTop = BodyTop + CircleH;      // 0,57
        internal const float CubeHover = 0.30f;
        internal const float CubeCenterY = CircleTop + CubeHover; // 0,87
        internal const float TotalHeight = CubeCenterY + 0.23f;  // 1,10

        /// <summary>
        /// 80 m here matches the 6400 squared-distance bound in InRange.
        /// </summary>
        internal const float ActiveRange = 80f;
        internal const float CheckInterval = 0.5f;
        /// <summary>
        /// 40 s per turn gives 9° per second in TurnDegrees.
        /// </summary>
        internal const float RestTurnSeconds = 40f;              // pełny obrót w spoczynku
        internal const float RestBobMeters = 0.015f;
        internal const float RestBobPeriod = 4f;
        internal const float RestTrembleDeg = 0.3f;
        internal const float CircleGlowRest = 0.15f;

        internal const float OpenSoundSeconds = 0.35f;
        /// <summary>
        /// Sample rate for StoneClick; with 0.32 s and 0.24 s the buffers hold about 7056 and 5292
        /// samples.
        /// </summary>
        internal const int SoundRate = 22050;

        // Napis „ten materiał nie wejdzie”; bez nazwy „?”, bez powodu „brak punktów”.
        internal static string RefuseLine(string itemName, string reason)
        {
            // For example, RefuseLine(null, null) gives "Przetwornik nie przyjmie: ? – brak
            // punktów".
            return "Przetwornik nie przyjmie: " + (string.IsNullOrEmpty(itemName) ? "?" : itemName)
                   + " – " + (string.IsNullOrEmpty(reason) ? "brak punktów" : reason);
        }

        // Blask pionowej smugi: 0..1 (NaN → domyślny).
        internal static float ClampGlow(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return GlowDefault;
            if (v < GlowMin) return GlowMin;
            if (v > GlowMax) return GlowMax;
            return v;
        }

        // Zasięg 80 m włącznie, porównywany na kwadracie odległości.
        internal static bool InRange(float sqrDistance)
        {
            // NaN and negative inputs are out of range. 6400 is 80 squared, so 79.9 m passes and
            // 80.1 m does not.
            return !float.IsNaN(sqrDistance) && sqrDistance >= 0f && sqrDistance <= 6400f;
        }

        // Obrót w spoczynku: 9° na sekundę, wartość zapętlona do zera co pełny obrót.
        internal static float TurnDegrees(float t)
        {
            // t = 10 s gives 90°, and t = 40 s wraps to 0.
            return (t / RestTurnSeconds * 360f) % 360f;
        }

        // Unoszenie: sinus o okresie 4 s, 1,5 cm wysokości.
        internal static float Bob(float t)
        {
            // Reaches +0.015 m at t = 1 s (a quarter period) and crosses 0 every 2 s.
            return (float)Math.Sin(t * 2.0 * Math.PI / RestBobPeriod) * RestBobMeters;
        }

        // Kto otwiera: wyłączony nikt; bez zamka wszyscy; z zamkiem ten, komu
        // zamek pozwala.
        internal static bool MayOpen(bool enabled, bool wardKey, bool wardAllows)
        {
            // A disabled converter refuses everyone regardless of the ward; wardAllows matters
            // only when wardKey is set.
            return enabled && (!wardKey || wardAllows);
        }

        // Przepis: „Stone:30,Bronze:4,SurtlingCore:2”; nieczytelny → domyślny
        // (szafka nie staje się ozdobą).
        internal static List<KeyValuePair<string, int>> Recipe(string text)
        {
            // Falls back to RecipeDefault when ParseRecipe returns null or an empty list, as for
            // "" or "zepsute" in SelfTest.
            var parsed = MagiaAltarRules.ParseRecipe(text);
            if (parsed == null || parsed.Count == 0)
                parsed = MagiaAltarRules.ParseRecipe(RecipeDefault);
            return parsed;
        }

        // Czas dźwięku otwarcia: 0,32 s, zamknięcia 0,24 s.
        internal static float SoundSeconds(bool open)
        {
            return open ? 0.32f : 0.24f;
        }

        // Szczęk kurka: opadający ton, krótki szum i rezonans korpusu.
        internal static float[] StoneClick(bool open)
        {
            // Buffer length comes from SoundSeconds, so the opening click is the longer one.
            int n = (int)(SoundSeconds(open) * SoundRate);
            var s = new float[n];
            // Fixed seeds make the noise, and so the whole sound, identical on every call for a
            // given open flag.
            var rnd = new Random(open ? 296 : 297);
            float lp = 0f, prev = 0f, phase = 0f, body = 0f;
            float f0 = open ? 150f : 190f, fend = open ? 90f : 120f;
            float bodyHz = open ? 520f : 640f;
            float decay = open ? 14f : 20f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SoundRate;
                float noise = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // Noise is shaped by its first difference with leaky feedback of 0.82.
                lp = 0.82f * (lp + noise - prev);
                prev = noise;
                // Pitch glides from f0 toward fend with an exp(−18t) curve: 150→90 Hz when opening
                // and 190→120 Hz when closing. Accumulating phase keeps the sweep continuous.
                phase += 2f * (float)Math.PI * (fend + (f0 - fend) * (float)Math.Exp(-t * 18f)) / SoundRate;
                body += 2f * (float)Math.PI * bodyHz / SoundRate;
                // Three layers: the sweeping thump decaying at rate 14 or 20, a noise burst that
                // fades within tens of milliseconds, and a 520 or 640 Hz body tone at 0.18 gain.
                float thump = (float)Math.Sin(phase) * (float)Math.Exp(-t * decay);
                float wall = lp * (float)Math.Exp(-t * 90f) * 0.55f;
                float res = (float)Math.Sin(body) * (float)Math.Exp(-t * 28f) * 0.18f;
                s[i] = thump * 0.8f + wall + res;
            }
            // Normalizes so the loudest sample is 0.8; the 0.0001 starting peak avoids dividing by
            // zero on a silent buffer.
            float peak = 0.0001f;
            for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(s[i]));
            float k = 0.8f / peak;
            for (int i = 0; i < n; i++) s[i] *= k;
            s[n - 1] = 0f; // bez skoku przy pętli odtwarzacza
            return s;
        }

        internal static bool SelfTest(out string detail)
        {
            string d = "";
            bool ok = true;
            // Failures accumulate in d, and every check runs even after one fails.
            Action<bool, string> Check = (cond, what) => { if (!cond) { ok = false; d += what + "; "; } };

            Check(GridWidth * GridHeight == GridSlots, "siatka 3x3");
            Check(ResIcon == "MagiaRuniczna.Przetwornik.icon.png", "nazwy");

            Check(BasePrefabs.Length >= 2 && BasePrefabs[0] == "piece_chest_wood", "baza");
            Check(Math.Abs(TotalHeight - 1.10f) < 1e-5f && Math.Abs(PlinthH - 0.14f * 1) < 1e-5f && Math.Abs(BodyTop - 0.54f * 1) < 1e-5f, "wysokości");
            Check(PlinthWBottom == 0.86f && PlinthWTop == 0.74f && BodyW == 0.74f && BodyH == 0.40f, "wymiary 793 BodyW≥PlinthWTop");

            Check(ClampGlow(float.NaN) == GlowDefault && ClampGlow(-1f) == 0f && ClampGlow(3f) == 1f && ClampGlow(GlowDefault) == GlowDefault, "blask");
            Check(InRange(0f) && InRange(79.9f * 79.9f) && !InRange(80.1f * 80.1f) && !InRange(float.NaN) && !InRange(-1f), "zasięg 80 m");
            // Pełny obrót: 40 s, 9° na sekundę; unoszenie: sinus, 1,5 cm.
            Check(Math.Abs(TurnDegrees(10f) - 90f) < 1e-3f && TurnDegrees(RestTurnSeconds) < 1e-3f
                  && Math.Abs(Bob(RestBobPeriod / 4f) - RestBobMeters) < 1e-5f, "obrót i unoszenie");
            // Kto otwiera: nieaktywny nikt; bez zamka wszyscy; z zamkiem tylko dopuszczeni.
            Check(MayOpen(true, true, true) && !MayOpen(true, true, false) && MayOpen(true, false, false) && !MayOpen(false, false, true), "kto otwiera");

            var rec = Recipe(RecipeDefault);
            Check(rec.Count == 3 && rec[0].Key == "Stone" && rec[0].Value == 30 && rec[1].Key == "Bronze" && rec[1].Value == 4
                  && rec[2].Key == "SurtlingCore" && rec[2].Value == 2, "przepis");
            Check(Recipe("").Count == 3 && Recipe("zepsute").Count == 3, "przepis zapasowy");

            var opened = StoneClick(true);
            var closed = StoneClick(false);
            float peak = 0f, tailPeak = 0f;
            foreach (float s in opened) peak = Math.Max(peak, Math.Abs(s));
            // The tail peak covers the last 10% of the opening sound and must stay below 0.05, the
            // value of GlowDefault. The overall peak must lie between 0.7 and 0.8.
            for (int i = opened.Length * 9 / 10; i < opened.Length; i++) tailPeak = Math.Max(tailPeak, Math.Abs(opened[i]));
            Check(opened.Length == (int)(SoundSeconds(true) * SoundRate) && closed.Length == (int)(SoundSeconds(false) * SoundRate)
                  && closed.Length < opened.Length && peak > 0.7f && peak <= 0.8001f && tailPeak < GlowDefault && opened[opened.Length - 1] == 0f, "szczęk");

            string geomDetail;
            // The geometry self-test counts as one check, and its detail text also appears in the
            // success message.
            Check(MagiaConverterGeo.SelfTest(out geomDetail), "kostka: " + geomDetail);

            detail = ok ? "siatka 3x3, nazwy, wymiary, zasięg 80 m, obrót, kto otwiera, przepis; kostka: " + geomDetail : d;
            return ok;
        }

        /// <summary>
        /// Base container prefabs; SelfTest requires at least two entries, with piece_chest_wood
        /// first.
        /// </summary>
        internal static readonly string[] BasePrefabs = { "piece_chest_wood", "piece_chest", "piece_chest_private" };
    }
}
