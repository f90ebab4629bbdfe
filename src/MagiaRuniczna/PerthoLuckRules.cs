using System;

namespace MagiaRuniczna {
  /// <summary>
  /// Rzut Perthu: cztery stopnie zależne od nasycenia (0–5 minut). Progi 0/34/67/97 %:
  /// unik 5/8/12/15 %, słabszy cios 10/15/20/25 % o 40/40/50/50 %. Czysty kod bez Unity.
  /// Kolejność: najpierw unik, dopiero potem słabszy cios — żadnej dodatkowej szansy.
  /// </summary>
  internal static class PerthoLuckRules {
    internal const float FullSec = 300f;
    internal const int StepCount = 4;
    internal const int None = 0;
    internal const int Dodged = 1;
    internal const int Softened = 2;
    internal const string KeySat = "PerthoNasycenie";

    // Drabina rzutu Perthu: próg łaski, % uniku, % słabszego ciosu, % obcięcia obrażeń po osłabieniu.
    internal static readonly float[] StepFrom = { 0f, 0.34f, 0.67f, 0.97f };
    internal static readonly float[] Dodge = { 0.05f, 0.08f, 0.12f, 0.15f };
    internal static readonly float[] Soft = { 0.10f, 0.15f, 0.20f, 0.25f };
    internal static readonly float[] SoftCut = { 0.40f, 0.40f, 0.50f, 0.50f };

    private static int Ix(int step) {
      // Steps outside 1..4 are clamped, so step 0 uses tier 1 and step 9 uses tier 4.
      return Math.Max(1, Math.Min(StepCount, step)) - 1;
    }

    internal static float Sat01(float sec) {
      if (float.IsNaN(sec) || sec <= 0f) {
        return 0f;
      }
      // Example: 150 s gives 0.5, which is step 2 (thresholds 0.34, 0.67, 0.97).
      return sec >= FullSec ? 1f : sec / FullSec;
    }

    internal static int Step(float sat01) {
      if (float.IsNaN(sat01)) {
        // NaN saturation gives the lowest step.
        return 1;
      }
      int step = 1;
      // Progi z tolerancją 0.0001 na błędy zaokrągleń float.
      for (int i = 1; i < StepCount; i++) {
        if (sat01 >= StepFrom[i] - 0.0001f) {
          step = i + 1;
        }
      }
      return step;
    }

    internal static float StepSec(int step) {
      // Example: step 3 gives 0.67 × 300 = 201 s.
      return StepFrom[Ix(step)] * FullSec;
    }

    internal static float DodgeOf(int step) {
      return Dodge[Ix(step)];
    }

    internal static float SoftOf(int step) {
      return Soft[Ix(step)];
    }

    /// <summary>Mnożnik obrażeń po osłabieniu: 0.6 / 0.6 / 0.5 / 0.5.</summary>
    internal static float SoftMul(int step) {
      return 1f - SoftCut[Ix(step)];
    }

    /// <summary>Procenty całkowite (Math.Round).</summary>
    internal static int Pct(float f) {
      return (int)Math.Round(f * 100f);
    }

    /// <summary>
    /// Kwalifikacja ciosu: cios gracza/wroga lub cios nieokreślony z napastnikiem,
    /// z obrażeniami większymi od zera i bez odmowy PvP.
    /// </summary>
    internal static bool Qualifies(bool enemyOrPlayerHit, bool undefinedWithAttacker,
                                   float totalDamage, bool pvpRefused) {
      return (enemyOrPlayerHit || undefinedWithAttacker)
        && totalDamage > 0f && !float.IsNaN(totalDamage)
        && !pvpRefused;
    }

    /// <summary>
    /// Rzut aktualnego stopnia na r1 (unik) i r2 (słabszy cios).
    /// r1 &lt; próg uniku: Dodged. Inaczej r2 &lt; próg osłabienia: Softened. Pozostało: None.
    /// </summary>
    internal static int Roll(int step, double r1, double r2) {
      // Dodge is checked first; the soften roll only applies to hits that were not dodged, so the
      // two never stack.
      if (r1 < DodgeOf(step)) {
        return Dodged;
      }
      if (r2 < SoftOf(step)) {
        return Softened;
      }
      return None;
    }

    /// <summary>
    /// Test wewnętrzny: progi stopni, nasycenie, tabela stopni, losowanie, rodzaje ciosu
    /// i statystyczny rozkład rzutu.
    /// </summary>
    internal static bool SelfTest(out string detail) {
      detail = "";
      if (Step(0f) != 1 || Step(0.33f) != 1 || Step(0.34f) != 2
          || Step(0.66f) != 2 || Step(0.67f) != 3
          || Step(0.96f) != 3 || Step(0.97f) != 4 || Step(1f) != 4) { detail = "progi"; return false; }
      if (Sat01(0f) != 0f || Sat01(150f) != 0.5f || Sat01(9999f) != 1f
          || Sat01(float.NaN) != 0f || Sat01(-5f) != 0f) { detail = "nasycenie"; return false; }
      // Tabela: unik 5/8/12/15 %, słabszy cios 10/15/20/25 % o 40/40/50/50 %.
      int[] d8 = { 5, 8, 12, 15 };
      int[] s8 = { 10, 15, 20, 25 };
      int[] c8 = { 40, 40, 50, 50 };
      for (int i = 1; i <= 4; i++) {
        if (Pct(DodgeOf(i)) != d8[i - 1] || Pct(SoftOf(i)) != s8[i - 1]
            || Pct(1f - SoftMul(i)) != c8[i - 1]) {
          detail = "tabela stopnia " + i;
          return false;
        }
      }
      if (Roll(1, 0.049, 0.9) != Dodged || Roll(1, 0.051, 0.09) != Softened
          || Roll(1, 0.051, 0.101) != None
          || Roll(4, 0.149, 0.9) != Dodged || Roll(4, 0.2, 0.249) != Softened
          || Roll(4, 0.2, 0.251) != None) { detail = "losowanie"; return false; }
      if (!Qualifies(true, false, 10f, false) || !Qualifies(false, true, 10f, false)
          || Qualifies(false, false, 10f, false)
          || Qualifies(true, false, 0f, false) || Qualifies(true, false, 10f, true)) {
        detail = "rodzaj ciosu"; return false;
      }
      // Test statystyczny: stopień 4, 200000 rzutów; tolerancja 0.5 pp.
      System.Random rndTest = new System.Random(583);
      int hits = 0;
      int softs = 0;
      int n = 200000;
      for (int i = 0; i < n; i++) {
        int res = Roll(4, rndTest.NextDouble(), rndTest.NextDouble());
        if (res == Dodged) {
          hits++;
        } else if (res == Softened) {
          softs++;
        }
      }
      double frHit = (double)hits / n;
      double frSoft = (double)softs / n;
      // The expected soften rate is 0.85 × 0.25 = 0.2125 at step 4, because softening is only
      // tried when there is no dodge.
      if (Math.Abs(frHit - 0.15) > 0.005 || Math.Abs(frSoft - 0.2125) > 0.005) {
        detail = "rozkład " + frHit.ToString("0.000") + "/" + frSoft.ToString("0.000");
        return false;
      }
      detail = "4 stopnie (0/34/67/97% z 5 min): unik 5/8/12/15%, słabszy cios "
        + "10/15/20/25% o 40/40/50/50%; najpierw unik";
      return true;
    }
  }
}
